/*
 * Serves user-facing text from a static, process-wide lookup. A nested dictionary maps a language
 * code to a table of text keyed by identifier, and one current code chooses which table answers.
 * Callers get plain strings through Get and filled-in templates through Format, and both fall back
 * to English and then to the raw identifier when text is missing. Assigning the current code
 * checks it against the tables first and then raises a change event, so listeners can re-read
 * their text. A typical start is to pick a code with DetectSystemLanguage, assign it to
 * CurrentCode, and then read strings; reads made before that answer in English because the backing
 * field starts as "en".
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ixmeVex.Updater.Services
{
    /// <summary>
    /// Static, so there is exactly one active language for the whole process, and a change made by
    /// one caller is seen by every later call to Get and Format from anywhere.
    /// </summary>
    public static class LocalizationService
    {
        /// <summary>
        /// Backing store for the active language. It starts as "en" and is written only by the
        /// CurrentCode setter, which keeps it equal to a key of Translations. Because of that, the
        /// first lookup in Get finds a table as long as the Translations dictionary itself is not
        /// altered.
        /// </summary>
        private static string _currentCode = "en";

        /// <summary>
        /// Reads or switches the active language. Assigning a code that has no table does not
        /// throw; it selects English instead, so the getter can return something other than what
        /// was assigned. Example: assigning "ja" leaves CurrentCode as "en".
        /// </summary>
        public static string CurrentCode
        {
            // Returns the stored code directly with no check, because every write has already gone
            // through the setter's validation.
            get => _currentCode;
            // Validation and storage finish before the event is raised, so a handler that reads
            // CurrentCode or calls Get inside its callback already sees the new table.
            set
            {
                // Membership uses the dictionary's default comparer, which is ordinal and
                // case-sensitive. So "PL" or "pl-PL" is not found and falls through to English,
                // and callers must pass the exact lower-case two-letter key. A null value makes
                // ContainsKey throw ArgumentNullException, which leaves the code unchanged and
                // raises no event.
                if (Translations.ContainsKey(value))
                {
                    // The accepted value is stored as given, and at this point it is known to
                    // equal one of the table keys.
                    _currentCode = value;
                }
                else
                {
                    // Falls back to English instead of keeping the previous language, so an
                    // unknown code always ends in the same state, whatever was active before the
                    // assignment.
                    _currentCode = "en";
                }
                // Raised on every assignment, including one that repeats the current code or was
                // replaced by the English fallback, so handlers may run without any real change
                // and should be cheap to repeat. The null-conditional call reads the delegate once
                // and does nothing when there are no subscribers. If a handler throws, the
                // exception leaves the setter after the field has already been updated.
                LanguageChanged?.Invoke();
            }
        }

        /// <summary>
        /// Carries no arguments: handlers learn the new language only by reading CurrentCode or
        /// calling Get. Because the event is static, this class keeps a reference to each
        /// subscriber until it unsubscribes.
        /// </summary>
        public static event System.Action LanguageChanged;

        /// <summary>
        /// The outer key is a language code, the inner key is a text identifier shared across
        /// languages, and the value is the display text. Only the field reference is readonly; the
        /// dictionaries are mutable and internal, so code in the same assembly can add or replace
        /// entries. Some values are composite-format templates with placeholders such as {0} or
        /// {0:0.0} and are meant for Format; others are plain text for Get. Several templates
        /// contain \n line breaks. A key missing from any non-English table is covered by the
        /// English fallback in Get.
        /// </summary>
        internal static readonly Dictionary<string, Dictionary<string, string>> Translations = new Dictionary<string, Dictionary<string, string>>
        {
            ["pl"] = new Dictionary<string, string>
            {
                ["AppTitle"] = "nEditor - downloader",
                ["EmailLabel"] = "Discord ID:",
                ["EmailTooltip"] = "Twój identyfikator Discord (np. 12321321354354)",
                ["LicenseKeyLabel"] = "Klucz licencji [A]:",
                ["LicenseKeyTooltip"] = "Twój klucz licencyjny nEditora",
                ["TargetDirLabel"] = "Folder nEditora:",
                ["TargetDirTooltip"] = "Lokalizacja instalacji programu nEditor na Twoim dysku",
                ["BrowseButton"] = "Przeglądaj...",
                ["ServerUrlLabel"] = "Adres serwera:",
                ["ServerUrlTooltip"] = "Adres URL API aktualizacji",
                ["RememberMe"] = "Zapamiętaj mnie",
                ["LanguageLabel"] = "Język:",
                ["VerifyButton"] = "Zweryfikuj licencję i sprawdź wersje",
                ["VersionsLabel"] = "Dostępne wersje:",
                ["ChangelogLabel"] = "Lista zmian (Changelog):",
                ["DownloadButton"] = "Pobierz i zaktualizuj",
                ["LaunchButton"] = "Uruchom nEditor",
                ["StatusReady"] = "Gotowy do działania.",
                ["StatusVerifying"] = "Weryfikacja licencji na serwerze...",
                ["StatusFetchingReleases"] = "Licencja zweryfikowana. Pobieranie listy wydań...",
                ["StatusActiveFound"] = "Licencja aktywna. Znaleziono {0} wersji.",
                ["StatusNoVersions"] = "Brak dostępnych wersji do pobrania.",
                ["StatusConnecting"] = "Łączenie z serwerem pobierania...",
                ["StatusDecrypting"] = "Odszyfrowywanie paczki aktualizacji...",
                ["StatusExtracting"] = "Rozpakowywanie i aktualizacja plików...",
                ["StatusSuccess"] = "Aktualizacja do wersji {0} zakończona pomyślnie!\nZaktualizowano plików: {1}",
                ["StatusDownloadingFormat"] = "Pobieranie: {0:0.0} MB / {1:0.0} MB ({2:0.0} MB/s)",
                ["ErrorMissingEmail"] = "Wprowadź swój Discord ID.",
                ["ErrorMissingKey"] = "Podaj Twój klucz licencyjny [A].",
                ["ErrorMissingFolder"] = "Wskaż poprawny, istniejący folder instalacji nEditora.",
                ["ErrorEditorRunning"] = "Program nEditor jest obecnie uruchomiony! Zamknij go przed instalacją aktualizacji.\n\nCzy chcesz spróbować ponownie po zamknięciu?",
                ["ErrorEditorStillRunning"] = "nEditor nadal działa. Zamknij aplikację i spróbuj ponownie.",
                ["ErrorSelectVersion"] = "Wybierz wersję do pobrania z listy.",
                ["ErrorRateLimit"] = "Zbyt wiele prób (limit 2 na minutę). Odczekaj chwilę przed kolejną próbą.",
                ["ErrorAuth"] = "Błąd autoryzacji",
                ["ErrorFolder"] = "Błąd folderu",
                ["ErrorData"] = "Błąd danych",
                ["SuccessTitle"] = "Sukces",
                ["InfoTitle"] = "Informacja",
                ["WarningTitle"] = "Ostrzeżenie",
                ["VersionTitle"] = "Wersja",
                ["ReleaseDateTitle"] = "Data wydania",
                ["SizeTitle"] = "Rozmiar",
                ["ChangesTitle"] = "Zmiany",
                ["NoChangelog"] = "Brak szczegółowego opisu zmian.",
                ["ChannelLabel"] = "Kanał",
                ["ChannelMain"] = "Wydanie główne (Main)",
                ["ChannelRc"] = "Release Candidate (RC)",
                ["ErrorRcForbidden"] = "Twoja licencja nie posiada dostępu do wydań Release Candidate (RC)."
            },
            ["en"] = new Dictionary<string, string>
            {
                ["AppTitle"] = "nEditor - downloader",
                ["EmailLabel"] = "Discord ID:",
                ["EmailTooltip"] = "Your Discord user ID (e.g. 12321321354354)",
                ["LicenseKeyLabel"] = "License key [A]:",
                ["LicenseKeyTooltip"] = "Your nEditor license key",
                ["TargetDirLabel"] = "nEditor folder:",
                ["TargetDirTooltip"] = "nEditor installation folder on your disk",
                ["BrowseButton"] = "Browse...",
                ["ServerUrlLabel"] = "Server URL:",
                ["ServerUrlTooltip"] = "Update API server URL",
                ["RememberMe"] = "Remember me",
                ["LanguageLabel"] = "Language:",
                ["VerifyButton"] = "Verify license & check versions",
                ["VersionsLabel"] = "Available versions:",
                ["ChangelogLabel"] = "Changelog:",
                ["DownloadButton"] = "Download & update",
                ["LaunchButton"] = "Launch nEditor",
                ["StatusReady"] = "Ready.",
                ["StatusVerifying"] = "Verifying license on server...",
                ["StatusFetchingReleases"] = "License verified. Fetching releases list...",
                ["StatusActiveFound"] = "License active. Found {0} version(s).",
                ["StatusNoVersions"] = "No versions available for download.",
                ["StatusConnecting"] = "Connecting to download server...",
                ["StatusDecrypting"] = "Decrypting release package...",
                ["StatusExtracting"] = "Extracting and updating files...",
                ["StatusSuccess"] = "Update to version {0} completed successfully!\nFiles updated: {1}",
                ["StatusDownloadingFormat"] = "Downloading: {0:0.0} MB / {1:0.0} MB ({2:0.0} MB/s)",
                ["ErrorMissingEmail"] = "Please enter your Discord ID.",
                ["ErrorMissingKey"] = "Please enter your license key [A].",
                ["ErrorMissingFolder"] = "Please select a valid, existing nEditor installation folder.",
                ["ErrorEditorRunning"] = "nEditor is currently running! Please close it before installing update.\n\nDo you want to retry after closing?",
                ["ErrorEditorStillRunning"] = "nEditor is still running. Please close the app and try again.",
                ["ErrorSelectVersion"] = "Please select a version to download from the list.",
                ["ErrorRateLimit"] = "Too many attempts (limit 2 per minute). Please wait before trying again.",
                ["ErrorAuth"] = "Authentication error",
                ["ErrorFolder"] = "Folder error",
                ["ErrorData"] = "Input error",
                ["SuccessTitle"] = "Success",
                ["InfoTitle"] = "Information",
                ["WarningTitle"] = "Warning",
                ["VersionTitle"] = "Version",
                ["ReleaseDateTitle"] = "Release date",
                ["SizeTitle"] = "Size",
                ["ChangesTitle"] = "Changes",
                ["NoChangelog"] = "No detailed changelog provided.",
                ["ChannelLabel"] = "Channel",
                ["ChannelMain"] = "Main release",
                ["ChannelRc"] = "Release Candidate (RC)",
                ["ErrorRcForbidden"] = "Your license does not have access to Release Candidate (RC) releases."
            },
            ["cs"] = new Dictionary<string, string>
            {
                ["AppTitle"] = "nEditor - downloader",
                ["EmailLabel"] = "Discord ID:",
                ["EmailTooltip"] = "Vaše Discord ID (např. 12321321354354)",
                ["LicenseKeyLabel"] = "Licenční klíč [A]:",
                ["LicenseKeyTooltip"] = "Váš licenční klíč nEditoru",
                ["TargetDirLabel"] = "Složka nEditoru:",
                ["TargetDirTooltip"] = "Instalační složka nEditoru na vašem disku",
                ["BrowseButton"] = "Procházet...",
                ["ServerUrlLabel"] = "Adresa serveru:",
                ["ServerUrlTooltip"] = "URL adresa serveru aktualizací",
                ["RememberMe"] = "Zapamatovat si mě",
                ["LanguageLabel"] = "Jazyk:",
                ["VerifyButton"] = "Ověřit licenci a vyhledat verze",
                ["VersionsLabel"] = "Dostupné verze:",
                ["ChangelogLabel"] = "Seznam změn (Changelog):",
                ["DownloadButton"] = "Stáhnout a aktualizovat",
                ["LaunchButton"] = "Spustit nEditor",
                ["StatusReady"] = "Připraveno k akci.",
                ["StatusVerifying"] = "Ověřování licence na serveru...",
                ["StatusFetchingReleases"] = "Licence ověřena. Načítání seznamu verzí...",
                ["StatusActiveFound"] = "Licence aktivní. Nalezeno {0} verzí.",
                ["StatusNoVersions"] = "Nejsou k dispozici žádné verze ke stažení.",
                ["StatusConnecting"] = "Připojování k serveru stahování...",
                ["StatusDecrypting"] = "Dešifrování balíčku aktualizace...",
                ["StatusExtracting"] = "Rozbalování a aktualizace souborů...",
                ["StatusSuccess"] = "Aktualizace na verzi {0} byla úspěšně dokončena!\nAktualizováno souborů: {1}",
                ["StatusDownloadingFormat"] = "Stahování: {0:0.0} MB / {1:0.0} MB ({2:0.0} MB/s)",
                ["ErrorMissingEmail"] = "Zadejte své Discord ID.",
                ["ErrorMissingKey"] = "Zadejte váš licenční klíč [A].",
                ["ErrorMissingFolder"] = "Vyberte platnou existující složku nEditoru.",
                ["ErrorEditorRunning"] = "nEditor je právě spuštěn! Zavřete jej před instalací.\n\nChcete to zkusit znovu?",
                ["ErrorEditorStillRunning"] = "nEditor stále běží. Zavřete aplikaci a zkuste to znovu.",
                ["ErrorSelectVersion"] = "Vyberte verzi ke stažení ze seznamu.",
                ["ErrorRateLimit"] = "Příliš mnoho pokusů (limit 2 za minutu). Počkejte chvíli.",
                ["ErrorAuth"] = "Chyba ověření",
                ["ErrorFolder"] = "Chyba složky",
                ["ErrorData"] = "Chyba zadání",
                ["SuccessTitle"] = "Úspěch",
                ["InfoTitle"] = "Informace",
                ["WarningTitle"] = "Varování",
                ["VersionTitle"] = "Verze",
                ["ReleaseDateTitle"] = "Datum vydání",
                ["SizeTitle"] = "Velikost",
                ["ChangesTitle"] = "Změny",
                ["NoChangelog"] = "Podrobný popis změn není k dispozici.",
                ["ChannelLabel"] = "Kanál",
                ["ChannelMain"] = "Hlavní vydání (Main)",
                ["ChannelRc"] = "Release Candidate (RC)",
                ["ErrorRcForbidden"] = "Vaše licence nemá přístup k verzím Release Candidate (RC)."
            },
            ["fr"] = new Dictionary<string, string>
            {
                ["AppTitle"] = "nEditor - downloader",
                ["EmailLabel"] = "Discord ID :",
                ["EmailTooltip"] = "Votre identifiant Discord (ex. 12321321354354)",
                ["LicenseKeyLabel"] = "Clé de licence [A] :",
                ["LicenseKeyTooltip"] = "Votre clé de licence nEditor",
                ["TargetDirLabel"] = "Dossier nEditor :",
                ["TargetDirTooltip"] = "Dossier d'installation de nEditor",
                ["BrowseButton"] = "Parcourir...",
                ["ServerUrlLabel"] = "URL du serveur :",
                ["ServerUrlTooltip"] = "URL de l'API de mise à jour",
                ["RememberMe"] = "Se souvenir de moi",
                ["LanguageLabel"] = "Langue :",
                ["VerifyButton"] = "Vérifier la licence et chercher",
                ["VersionsLabel"] = "Versions disponibles :",
                ["ChangelogLabel"] = "Journal des modifications :",
                ["DownloadButton"] = "Télécharger et mettre à jour",
                ["LaunchButton"] = "Lancer nEditor",
                ["StatusReady"] = "Prêt.",
                ["StatusVerifying"] = "Vérification de la licence...",
                ["StatusFetchingReleases"] = "Licence vérifiée. Récupération des versions...",
                ["StatusActiveFound"] = "Licence active. {0} version(s) trouvée(s).",
                ["StatusNoVersions"] = "Aucune version disponible.",
                ["StatusConnecting"] = "Connexion au serveur...",
                ["StatusDecrypting"] = "Déchiffrement du paquet...",
                ["StatusExtracting"] = "Extraction et mise à jour des fichiers...",
                ["StatusSuccess"] = "Mise à jour vers la version {0} réussie !\nFichiers mis à jour : {1}",
                ["StatusDownloadingFormat"] = "Téléchargement : {0:0.0} Mo / {1:0.0} Mo ({2:0.0} Mo/s)",
                ["ErrorMissingEmail"] = "Veuillez entrer votre Discord ID.",
                ["ErrorMissingKey"] = "Veuillez entrer votre clé de licence [A].",
                ["ErrorMissingFolder"] = "Veuillez choisir un dossier d'installation valide.",
                ["ErrorEditorRunning"] = "nEditor est en cours d'exécution ! Fermez-le avant la mise à jour.\n\nRéessayer après fermeture ?",
                ["ErrorEditorStillRunning"] = "nEditor est toujours ouvert. Fermez-le et réessayez.",
                ["ErrorSelectVersion"] = "Veuillez choisir une version dans la liste.",
                ["ErrorRateLimit"] = "Trop de requêtes (limite 2 par minute). Veuillez patienter.",
                ["ErrorAuth"] = "Erreur d'authentification",
                ["ErrorFolder"] = "Erreur de dossier",
                ["ErrorData"] = "Erreur de données",
                ["SuccessTitle"] = "Succès",
                ["InfoTitle"] = "Information",
                ["WarningTitle"] = "Avertissement",
                ["VersionTitle"] = "Version",
                ["ReleaseDateTitle"] = "Date de sortie",
                ["SizeTitle"] = "Taille",
                ["ChangesTitle"] = "Modifications",
                ["NoChangelog"] = "Aucun détail de modification disponible.",
                ["ChannelLabel"] = "Canal",
                ["ChannelMain"] = "Version principale (Main)",
                ["ChannelRc"] = "Release Candidate (RC)",
                ["ErrorRcForbidden"] = "Votre licence n'a pas accès aux versions Release Candidate (RC)."
            },
            ["es"] = new Dictionary<string, string>
            {
                ["AppTitle"] = "nEditor - downloader",
                ["EmailLabel"] = "Discord ID:",
                ["EmailTooltip"] = "Tu ID de Discord (ej. 12321321354354)",
                ["LicenseKeyLabel"] = "Clave de licencia [A]:",
                ["LicenseKeyTooltip"] = "Su clave de licencia nEditor",
                ["TargetDirLabel"] = "Carpeta de nEditor:",
                ["TargetDirTooltip"] = "Ubicación de instalación de nEditor",
                ["BrowseButton"] = "Examinar...",
                ["ServerUrlLabel"] = "URL del servidor:",
                ["ServerUrlTooltip"] = "URL de la API de actualización",
                ["RememberMe"] = "Recordarme",
                ["LanguageLabel"] = "Idioma:",
                ["VerifyButton"] = "Verificar licencia y versiones",
                ["VersionsLabel"] = "Versiones disponibles:",
                ["ChangelogLabel"] = "Registro de cambios:",
                ["DownloadButton"] = "Descargar y actualizar",
                ["LaunchButton"] = "Iniciar nEditor",
                ["StatusReady"] = "Listo para iniciar.",
                ["StatusVerifying"] = "Verificando licencia en el servidor...",
                ["StatusFetchingReleases"] = "Licencia verificada. Obteniendo versiones...",
                ["StatusActiveFound"] = "Licencia activa. Se encontraron {0} versiones.",
                ["StatusNoVersions"] = "No hay versiones disponibles para descargar.",
                ["StatusConnecting"] = "Conectando al servidor...",
                ["StatusDecrypting"] = "Descifrando paquete de actualización...",
                ["StatusExtracting"] = "Extrayendo y actualizando archivos...",
                ["StatusSuccess"] = "¡Actualización a versión {0} completada!\nArchivos actualizados: {1}",
                ["StatusDownloadingFormat"] = "Descargando: {0:0.0} MB / {1:0.0} MB ({2:0.0} MB/s)",
                ["ErrorMissingEmail"] = "Introduce tu Discord ID.",
                ["ErrorMissingKey"] = "Ingrese su clave de licencia [A].",
                ["ErrorMissingFolder"] = "Seleccione una carpeta válida de instalación.",
                ["ErrorEditorRunning"] = "¡nEditor se está ejecutando! Ciérrelo antes de actualizar.\n\n¿Desea reintentar?",
                ["ErrorEditorStillRunning"] = "nEditor aún se está ejecutando. Ciérrelo e intente de nuevo.",
                ["ErrorSelectVersion"] = "Seleccione una versión de la lista.",
                ["ErrorRateLimit"] = "Demasiados intentos (límite 2 por minuto). Espere un momento.",
                ["ErrorAuth"] = "Error de autenticación",
                ["ErrorFolder"] = "Error de carpeta",
                ["ErrorData"] = "Error de datos",
                ["SuccessTitle"] = "Éxito",
                ["InfoTitle"] = "Información",
                ["WarningTitle"] = "Advertencia",
                ["VersionTitle"] = "Versión",
                ["ReleaseDateTitle"] = "Fecha de lanzamiento",
                ["SizeTitle"] = "Tamaño",
                ["ChangesTitle"] = "Cambios",
                ["NoChangelog"] = "Sin registro detallado de cambios.",
                ["ChannelLabel"] = "Canal",
                ["ChannelMain"] = "Versión principal (Main)",
                ["ChannelRc"] = "Release Candidate (RC)",
                ["ErrorRcForbidden"] = "Su licencia no tiene acceso a las versiones Release Candidate (RC)."
            },
            ["de"] = new Dictionary<string, string>
            {
                ["AppTitle"] = "nEditor - downloader",
                ["EmailLabel"] = "Discord-ID:",
                ["EmailTooltip"] = "Ihre Discord-ID (z. B. 12321321354354)",
                ["LicenseKeyLabel"] = "Lizenzschlüssel [A]:",
                ["LicenseKeyTooltip"] = "Ihr nEditor-Lizenzschlüssel",
                ["TargetDirLabel"] = "nEditor-Ordner:",
                ["TargetDirTooltip"] = "Installationsordner von nEditor auf der Festplatte",
                ["BrowseButton"] = "Durchsuchen...",
                ["ServerUrlLabel"] = "Server-URL:",
                ["ServerUrlTooltip"] = "Update-API-Server-URL",
                ["RememberMe"] = "Anmeldedaten speichern",
                ["LanguageLabel"] = "Sprache:",
                ["VerifyButton"] = "Lizenz prüfen und Versionen laden",
                ["VersionsLabel"] = "Verfügbare Versionen:",
                ["ChangelogLabel"] = "Änderungsprotokoll (Changelog):",
                ["DownloadButton"] = "Herunterladen & Aktualisieren",
                ["LaunchButton"] = "nEditor starten",
                ["StatusReady"] = "Bereit.",
                ["StatusVerifying"] = "Lizenz wird auf dem Server überprüft...",
                ["StatusFetchingReleases"] = "Lizenz bestätigt. Versionen werden geladen...",
                ["StatusActiveFound"] = "Lizenz aktiv. {0} Version(en) gefunden.",
                ["StatusNoVersions"] = "Keine Versionen verfügbar.",
                ["StatusConnecting"] = "Verbindung zum Download-Server...",
                ["StatusDecrypting"] = "Update-Paket wird entschlüsselt...",
                ["StatusExtracting"] = "Dateien werden aktualisiert...",
                ["StatusSuccess"] = "Update auf Version {0} erfolgreich!\nAktualisierte Dateien: {1}",
                ["StatusDownloadingFormat"] = "Herunterladen: {0:0.0} MB / {1:0.0} MB ({2:0.0} MB/s)",
                ["ErrorMissingEmail"] = "Bitte geben Sie Ihre Discord-ID ein.",
                ["ErrorMissingKey"] = "Bitte Lizenzschlüssel [A] eingeben.",
                ["ErrorMissingFolder"] = "Bitte gültigen nEditor-Ordner wählen.",
                ["ErrorEditorRunning"] = "nEditor läuft derzeit! Bitte vor dem Update schließen.\n\nNach dem Schließen erneut versuchen?",
                ["ErrorEditorStillRunning"] = "nEditor läuft immer noch. Bitte schließen und erneut versuchen.",
                ["ErrorSelectVersion"] = "Bitte wählen Sie eine Version aus.",
                ["ErrorRateLimit"] = "Zu viele Versuche (Limit 2 pro Minute). Bitte kurz warten.",
                ["ErrorAuth"] = "Authentifizierungsfehler",
                ["ErrorFolder"] = "Ordnerfehler",
                ["ErrorData"] = "Eingabefehler",
                ["SuccessTitle"] = "Erfolg",
                ["InfoTitle"] = "Information",
                ["WarningTitle"] = "Warnung",
                ["VersionTitle"] = "Version",
                ["ReleaseDateTitle"] = "Veröffentlichungsdatum",
                ["SizeTitle"] = "Größe",
                ["ChangesTitle"] = "Änderungen",
                ["NoChangelog"] = "Keine detaillierte Beschreibung vorhanden.",
                ["ChannelLabel"] = "Kanal",
                ["ChannelMain"] = "Hauptversion (Main)",
                ["ChannelRc"] = "Release Candidate (RC)",
                ["ErrorRcForbidden"] = "Ihre Lizenz hat keinen Zugriff auf Release Candidate (RC) Versionen."
            },
            ["pt"] = new Dictionary<string, string>
            {
                ["AppTitle"] = "nEditor - downloader",
                ["EmailLabel"] = "Discord ID:",
                ["EmailTooltip"] = "O seu Discord ID (ex. 12321321354354)",
                ["LicenseKeyLabel"] = "Chave de licença [A]:",
                ["LicenseKeyTooltip"] = "Sua chave de licença nEditor",
                ["TargetDirLabel"] = "Pasta do nEditor:",
                ["TargetDirTooltip"] = "Local de instalação do nEditor no disco",
                ["BrowseButton"] = "Procurar...",
                ["ServerUrlLabel"] = "URL do servidor:",
                ["ServerUrlTooltip"] = "URL da API de atualização",
                ["RememberMe"] = "Lembrar de mim",
                ["LanguageLabel"] = "Idioma:",
                ["VerifyButton"] = "Verificar licença e versões",
                ["VersionsLabel"] = "Versões disponíveis:",
                ["ChangelogLabel"] = "Histórico de alterações:",
                ["DownloadButton"] = "Baixar e atualizar",
                ["LaunchButton"] = "Iniciar nEditor",
                ["StatusReady"] = "Pronto.",
                ["StatusVerifying"] = "Verificando licença no servidor...",
                ["StatusFetchingReleases"] = "Licença verificada. Obtendo lista de versões...",
                ["StatusActiveFound"] = "Licença ativa. {0} versão(ões) encontrada(s).",
                ["StatusNoVersions"] = "Nenhuma versão disponível para download.",
                ["StatusConnecting"] = "Conectando ao servidor...",
                ["StatusDecrypting"] = "Descriptografando pacote...",
                ["StatusExtracting"] = "Extraindo e atualizando arquivos...",
                ["StatusSuccess"] = "Atualização para a versão {0} concluída com sucesso!\nArquivos atualizados: {1}",
                ["StatusDownloadingFormat"] = "Baixando: {0:0.0} MB / {1:0.0} MB ({2:0.0} MB/s)",
                ["ErrorMissingEmail"] = "Insira o seu Discord ID.",
                ["ErrorMissingKey"] = "Informe a chave de licença [A].",
                ["ErrorMissingFolder"] = "Selecione uma pasta de instalação válida.",
                ["ErrorEditorRunning"] = "nEditor está em execução! Feche-o antes de atualizar.\n\nDeseja tentar novamente?",
                ["ErrorEditorStillRunning"] = "nEditor ainda está em execução. Feche-o e tente novamente.",
                ["ErrorSelectVersion"] = "Selecione uma versão na lista.",
                ["ErrorRateLimit"] = "Muitas tentativas (limite de 2 por minuto). Aguarde um instante.",
                ["ErrorAuth"] = "Erro de autenticação",
                ["ErrorFolder"] = "Erro de pasta",
                ["ErrorData"] = "Erro de dados",
                ["SuccessTitle"] = "Sucesso",
                ["InfoTitle"] = "Informação",
                ["WarningTitle"] = "Aviso",
                ["VersionTitle"] = "Versão",
                ["ReleaseDateTitle"] = "Data de lançamento",
                ["SizeTitle"] = "Tamanho",
                ["ChangesTitle"] = "Alterações",
                ["NoChangelog"] = "Nenhum histórico detalhado disponível.",
                ["ChannelLabel"] = "Canal",
                ["ChannelMain"] = "Versão principal (Main)",
                ["ChannelRc"] = "Release Candidate (RC)",
                ["ErrorRcForbidden"] = "Sua licença não tem acesso às versões Release Candidate (RC)."
            },
            ["tr"] = new Dictionary<string, string>
            {
                ["AppTitle"] = "nEditor - downloader",
                ["EmailLabel"] = "Discord ID:",
                ["EmailTooltip"] = "Discord kimliğiniz (örn. 12321321354354)",
                ["LicenseKeyLabel"] = "Lisans anahtarı [A]:",
                ["LicenseKeyTooltip"] = "nEditor lisans anahtarınız",
                ["TargetDirLabel"] = "nEditor klasörü:",
                ["TargetDirTooltip"] = "Diskinizdeki nEditor kurulum klasörü",
                ["BrowseButton"] = "Gözat...",
                ["ServerUrlLabel"] = "Sunucu adresi:",
                ["ServerUrlTooltip"] = "Güncelleme API sunucu adresi",
                ["RememberMe"] = "Beni hatırla",
                ["LanguageLabel"] = "Dil:",
                ["VerifyButton"] = "Lisansı doğrula ve sürümleri ara",
                ["VersionsLabel"] = "Mevcut sürümler:",
                ["ChangelogLabel"] = "Değişiklik günlüğü:",
                ["DownloadButton"] = "İndir ve güncelle",
                ["LaunchButton"] = "nEditor'ı başlat",
                ["StatusReady"] = "Hazır.",
                ["StatusVerifying"] = "Sunucuda lisans doğrulanıyor...",
                ["StatusFetchingReleases"] = "Lisans doğrulandı. Sürümler alınıyor...",
                ["StatusActiveFound"] = "Lisans aktif. {0} sürüm bulundu.",
                ["StatusNoVersions"] = "İndirilebilir sürüm bulunamadı.",
                ["StatusConnecting"] = "İndirme sunucusuna bağlanılıyor...",
                ["StatusDecrypting"] = "Güncelleme paketi çözülüyor...",
                ["StatusExtracting"] = "Dosyalar çıkartılıyor ve güncelleniyor...",
                ["StatusSuccess"] = "{0} sürümüne güncelleme tamamlandı!\nGüncellenen dosya sayısı: {1}",
                ["StatusDownloadingFormat"] = "İndiriliyor: {0:0.0} MB / {1:0.0} MB ({2:0.0} MB/s)",
                ["ErrorMissingEmail"] = "Lütfen Discord kimliğinizi girin.",
                ["ErrorMissingKey"] = "Lütfen lisans anahtarınızı [A] girin.",
                ["ErrorMissingFolder"] = "Lütfen geçerli bir nEditor klasörü seçin.",
                ["ErrorEditorRunning"] = "nEditor şu anda çalışıyor! Güncellemeden önce kapatın.\n\nTekrar denemek ister misiniz?",
                ["ErrorEditorStillRunning"] = "nEditor hâlâ açık. Lütfen kapatıp tekrar deneyin.",
                ["ErrorSelectVersion"] = "Lütfen listeden bir sürüm seçin.",
                ["ErrorRateLimit"] = "Çok fazla deneme yapıldı (dakikada 2 limit). Lütfen bekleyin.",
                ["ErrorAuth"] = "Doğrulama hatası",
                ["ErrorFolder"] = "Klasör hatası",
                ["ErrorData"] = "Giriş hatası",
                ["SuccessTitle"] = "Başarılı",
                ["InfoTitle"] = "Bilgi",
                ["WarningTitle"] = "Uyarı",
                ["VersionTitle"] = "Sürüm",
                ["ReleaseDateTitle"] = "Yayın tarihi",
                ["SizeTitle"] = "Boyut",
                ["ChangesTitle"] = "Değişiklikler",
                ["NoChangelog"] = "Ayrıntılı değişiklik günlüğü bulunmuyor.",
                ["ChannelLabel"] = "Kanal",
                ["ChannelMain"] = "Ana Sürüm (Main)",
                ["ChannelRc"] = "Release Candidate (RC)",
                ["ErrorRcForbidden"] = "Lisansınız Release Candidate (RC) sürümlerine erişim yetkisine sahip değil."
            },
            ["hu"] = new Dictionary<string, string>
            {
                ["AppTitle"] = "nEditor - downloader",
                ["EmailLabel"] = "Discord ID:",
                ["EmailTooltip"] = "A te Discord azonosítód (pl. 12321321354354)",
                ["LicenseKeyLabel"] = "Licenckulcs [A]:",
                ["LicenseKeyTooltip"] = "Az Ön nEditor licenckulcsa",
                ["TargetDirLabel"] = "nEditor mappa:",
                ["TargetDirTooltip"] = "Az nEditor telepítési helye a lemezen",
                ["BrowseButton"] = "Tallózás...",
                ["ServerUrlLabel"] = "Szerver címe:",
                ["ServerUrlTooltip"] = "Frissítési API szerver URL-je",
                ["RememberMe"] = "Emlékezz rám",
                ["LanguageLabel"] = "Nyelv:",
                ["VerifyButton"] = "Licenc ellenőrzése és verziók",
                ["VersionsLabel"] = "Elérhető verziók:",
                ["ChangelogLabel"] = "Változási napló (Changelog):",
                ["DownloadButton"] = "Letöltés és frissítés",
                ["LaunchButton"] = "nEditor indítása",
                ["StatusReady"] = "Készen áll.",
                ["StatusVerifying"] = "Licenc ellenőrzése a szerveren...",
                ["StatusFetchingReleases"] = "Licenc ellenőrizve. Verziók betöltése...",
                ["StatusActiveFound"] = "Licenc aktív. {0} verzió található.",
                ["StatusNoVersions"] = "Nincs elérhető verzió letöltésre.",
                ["StatusConnecting"] = "Csatlakozás a letöltési szerverhez...",
                ["StatusDecrypting"] = "Frissítési csomag visszafejtése...",
                ["StatusExtracting"] = "Fájlok kicsomagolása és frissítése...",
                ["StatusSuccess"] = "A frissítés a(z) {0} verzióra sikeresen befejeződött!\nFrissített fájlok: {1}",
                ["StatusDownloadingFormat"] = "Letöltés: {0:0.0} MB / {1:0.0} MB ({2:0.0} MB/s)",
                ["ErrorMissingEmail"] = "Kérjük, adja meg a Discord azonosítóját.",
                ["ErrorMissingKey"] = "Adja meg a licenckulcsát [A].",
                ["ErrorMissingFolder"] = "Válasszon érvényes nEditor mappát.",
                ["ErrorEditorRunning"] = "Az nEditor jelenleg fut! Zárja be a frissítés előtt.\n\nMegpróbálja újra?",
                ["ErrorEditorStillRunning"] = "Az nEditor még fut. Kérjük, zárja be és próbálja újra.",
                ["ErrorSelectVersion"] = "Válasszon ki egy verziót a listából.",
                ["ErrorRateLimit"] = "Túl sok kísérlet (max. 2 percenként). Várjon egy kicsit.",
                ["ErrorAuth"] = "Hitelesítési hiba",
                ["ErrorFolder"] = "Mappahiba",
                ["ErrorData"] = "Adathiba",
                ["SuccessTitle"] = "Siker",
                ["InfoTitle"] = "Információ",
                ["WarningTitle"] = "Figyelem",
                ["VersionTitle"] = "Verzió",
                ["ReleaseDateTitle"] = "Kiadás dátuma",
                ["SizeTitle"] = "Méret",
                ["ChangesTitle"] = "Változások",
                ["NoChangelog"] = "Nincs részletes leírás a változásokról.",
                ["ChannelLabel"] = "Csatorna",
                ["ChannelMain"] = "Fő kiadás (Main)",
                ["ChannelRc"] = "Release Candidate (RC)",
                ["ErrorRcForbidden"] = "A licence nem rendelkezik hozzáféréssel a Release Candidate (RC) kiadásokhoz."
            }
        };

        /// <summary>
        /// Nine options, one for each key of Translations, with a Code and a DisplayName set
        /// through object initializers. The Code of an entry is the value to assign to CurrentCode.
        /// The order here does not depend on the dictionary's order. Display names are fixed
        /// strings that are not taken from Translations, so they stay the same when the active
        /// language changes. An entry whose code had no table would not work as expected, because
        /// assigning it to CurrentCode would select English.
        /// </summary>
        public static readonly List<LanguageOption> SupportedLanguages = new List<LanguageOption>
        {
            new LanguageOption { Code = "en", DisplayName = "Angielski (English)" },
            new LanguageOption { Code = "cs", DisplayName = "Czeski (Čeština)" },
            new LanguageOption { Code = "fr", DisplayName = "Francuski (Français)" },
            new LanguageOption { Code = "es", DisplayName = "Hiszpański (Español)" },
            new LanguageOption { Code = "de", DisplayName = "Niemiecki (Deutsch)" },
            new LanguageOption { Code = "pl", DisplayName = "Polski (Polski)" },
            new LanguageOption { Code = "pt", DisplayName = "Portugalski (Português)" },
            new LanguageOption { Code = "tr", DisplayName = "Turecki (Türkçe)" },
            new LanguageOption { Code = "hu", DisplayName = "Węgierski (Magyar)" }
        };

        /// <summary>
        /// Maps the operating system's UI language to a supported code without changing
        /// CurrentCode, so the caller must assign the result itself. The result is always a key of
        /// Translations, either the matched code or "en", so assigning it never trips the setter's
        /// English fallback.
        /// </summary>
        public static string DetectSystemLanguage()
        {
            // Any exception while querying the culture is swallowed and handled like an
            // unsupported language.
            try
            {
                // Uses the UI culture (display language), not CurrentCulture (number and date
                // formatting). Only the neutral two-letter part is kept, so regional variants
                // collapse: "de-AT" and "de-CH" both give "de", and "pt-BR" gives "pt".
                // ToLowerInvariant makes the casing step independent of the current culture's own
                // rules.
                string sys = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
                // Example: a system set to "ja-JP" gives "ja", which has no table, so control
                // skips this block and reaches the English default below.
                if (Translations.ContainsKey(sys))
                {
                    // Returned unchanged, so the setter accepts it as is when it is assigned to
                    // CurrentCode.
                    return sys;
                }
            }
            catch { }
            // Reached both when the system language has no table and after an exception in the
            // block above.
            return "en";
        }

        /// <summary>
        /// Resolves text in three steps: the active table, then the English table, then the
        /// identifier itself. A missing translation therefore shows up as its raw identifier and
        /// not as an exception. Example: with CurrentCode "de", Get("SizeTitle") returns the German
        /// entry, while Get("NoSuchKey") misses both tables and returns "NoSuchKey". A null key
        /// makes TryGetValue throw ArgumentNullException.
        /// </summary>
        public static string Get(string key)
        {
            // Both lookups use TryGetValue, so a missing table or missing key falls through
            // instead of throwing KeyNotFoundException. The short-circuit && skips the inner
            // lookup when the table is absent.
            if (Translations.TryGetValue(_currentCode, out var dict) && dict.TryGetValue(key, out string value))
            {
                // When the active table holds the key, the text is returned at once and the
                // English table is never consulted.
                return value;
            }

            // The English table is the fallback
            if (Translations.TryGetValue("en", out var enDict) && enDict.TryGetValue(key, out string enValue))
            {
                // When English is already active and the key was missing, this repeats the same
                // failed lookup and then falls through to the identifier.
                return enValue;
            }

            // Returning the identifier keeps callers working with visible text. Format then uses
            // that identifier as its template.
            return key;
        }

        /// <summary>
        /// Fills a template from Get with the given arguments. Number formatting follows the
        /// thread's CurrentCulture, not CurrentCode, so the decimal separator depends on system
        /// settings: with "{0:0.0} MB" and 12.34, a culture that uses a comma gives "12,3 MB" even
        /// while English text is shown. Example: Format("StatusActiveFound", 3) with English active
        /// gives "License active. Found 3 version(s)."
        /// </summary>
        public static string Format(string key, params object[] args)
        {
            // Lookup uses all of Get's fallbacks, so a missing key reaches string.Format as the
            // raw identifier. An identifier without braces comes back unchanged.
            string format = Get(key);
            // string.Format throws FormatException when a placeholder index has no matching
            // argument or the braces are malformed, and ArgumentNullException when the argument
            // array itself is null. Both are absorbed by the catch below.
            try
            {
                // Arguments beyond the highest placeholder index are ignored. Example:
                // "StatusSuccess" uses {0} and {1}, so it needs two arguments; passing only a
                // version string throws here and ends in the catch.
                return string.Format(format, args);
            }
            catch
            {
                // The unformatted template is returned so the caller still gets readable text.
                // Placeholders such as {0} stay visible in it, and the caller receives no signal
                // that formatting failed.
                return format;
            }
        }
    }
}
