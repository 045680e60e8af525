/*
 * Drives the updater window: the user picks a language, enters an identifier, license key and
 * target folder, verifies the license, picks a release and installs it. Verification turns the
 * license key into two derived keys held in _validatedKeyB and _validatedKeyC, and the download
 * step reuses them for a release the verify step listed. Settings round-trip through
 * CredentialService, and labels, status and changelog text come from LocalizationService, so
 * switching language re-renders them. SetBusyState locks the inputs while a network call runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using ixmeVex.Updater.Models;
using ixmeVex.Updater.Services;

namespace ixmeVex.Updater
{
    public partial class MainWindow : Window
    {
        private readonly UpdateService _updateService = new UpdateService();
        /// <summary>
        /// Key B returned by AuthenticateAsync and key C derived from it with the license key;
        /// Verify sets both and Download passes them on, so they stay empty until a verification
        /// succeeds.
        /// </summary>
        private string _validatedKeyB = string.Empty;
        private string _validatedKeyC = string.Empty;
        /// <summary>
        /// A new source is made for each download and its token handed to the update service.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// True until MainWindow_Loaded finishes. While InitLanguage and LoadSavedCredentials set
        /// the language combo, the selection handler must not save: the form would still be empty
        /// with Remember me unchecked, and SaveConfig deletes the stored file in that case, losing
        /// the settings before they were read.
        /// </summary>
        private bool _isInitializing = true;

        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Order matters: the detected language is set first so a saved language can override
            // it, and the editor button check needs the folder that LoadSavedCredentials fills in.
            InitLanguage();
            LoadSavedCredentials();
            CheckLaunchEditorVisibility();
            _isInitializing = false;
        }

        private void InitLanguage()
        {
            CmbLanguage.ItemsSource = LocalizationService.SupportedLanguages;
            // CurrentCode takes the detected code even when no option matches it, and
            // ApplyLocalization is called directly because the combo may then end up with no
            // selection at all.
            var detected = LocalizationService.DetectSystemLanguage();
            LocalizationService.CurrentCode = detected;
            
            var match = LocalizationService.SupportedLanguages.FirstOrDefault(l => l.Code == detected);
            if (match != null)
            {
                CmbLanguage.SelectedItem = match;
            }
            ApplyLocalization();
        }

        private void CmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // After startup each language change is saved together with the rest of the form.
            if (CmbLanguage.SelectedItem is LanguageOption lang)
            {
                LocalizationService.CurrentCode = lang.Code;
                ApplyLocalization();
                if (!_isInitializing)
                {
                    SaveCurrentCredentials();
                }
            }
        }

        /// <summary>
        /// Pushes the current language's text into the labels, tooltips and buttons, then redraws
        /// the status and changelog in that language.
        /// </summary>
        private void ApplyLocalization()
        {
            Title = LocalizationService.Get("AppTitle");
            TxtHeaderTitle.Text = LocalizationService.Get("AppTitle");
            LblLanguage.Text = LocalizationService.Get("LanguageLabel");
            LblEmail.Text = LocalizationService.Get("EmailLabel");
            TxtEmail.ToolTip = LocalizationService.Get("EmailTooltip");
            LblLicenseKey.Text = LocalizationService.Get("LicenseKeyLabel");
            TxtLicenseKey.ToolTip = LocalizationService.Get("LicenseKeyTooltip");
            LblTargetDir.Text = LocalizationService.Get("TargetDirLabel");
            TxtTargetDir.ToolTip = LocalizationService.Get("TargetDirTooltip");
            BtnBrowseFolder.Content = LocalizationService.Get("BrowseButton");
            ChkRememberMe.Content = LocalizationService.Get("RememberMe");
            BtnVerifyLicense.Content = LocalizationService.Get("VerifyButton");
            LblVersions.Text = LocalizationService.Get("VersionsLabel");
            LblChangelog.Text = LocalizationService.Get("ChangelogLabel");
            BtnLaunchEditor.Content = LocalizationService.Get("LaunchButton");
            BtnDownloadUpdate.Content = LocalizationService.Get("DownloadButton");
            
            // The status is replaced only when blank or showing the ready text of any language, so
            // a language switch translates the idle message but leaves an error or progress
            // message in place.
            if (LocalizationService.Translations.Values.Any(t => t["StatusReady"] == TxtStatus.Text) || string.IsNullOrWhiteSpace(TxtStatus.Text))
            {
                TxtStatus.Text = LocalizationService.Get("StatusReady");
            }

            // RefreshChangelog is rerun so the release details are also rebuilt in the new
            // language.
            RefreshChangelog();
        }

        private void LoadSavedCredentials()
        {
            try
            {
                // LoadConfig returns an empty model when no file exists or it cannot be read, so
                // first runs fill the boxes with empty strings.
                var config = CredentialService.LoadConfig();
                if (config != null)
                {
                    TxtEmail.Text = config.GetIdentifier();
                    TxtLicenseKey.Text = config.LicenseKey ?? "";
                    TxtTargetDir.Text = config.TargetDirectory ?? "";
                    
                    ChkRememberMe.IsChecked = config.RememberMe;
                    
                    // A saved language overrides the detected one; an unknown code leaves the
                    // detected language active.
                    if (!string.IsNullOrWhiteSpace(config.SelectedLanguage))
                    {
                        var matchingLang = LocalizationService.SupportedLanguages.FirstOrDefault(l => l.Code == config.SelectedLanguage);
                        if (matchingLang != null)
                        {
                            CmbLanguage.SelectedItem = matchingLang;
                            LocalizationService.CurrentCode = matchingLang.Code;
                            ApplyLocalization();
                        }
                    }
                }
                
                // If still empty, default to the application's own folder
                if (string.IsNullOrWhiteSpace(TxtTargetDir.Text))
                {
                    TxtTargetDir.Text = AppDomain.CurrentDomain.BaseDirectory;
                }
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"Config error: {ex.Message}";
            }
        }

        /// <summary>
        /// The single identifier box feeds both DiscordId and Email. If Remember me is unchecked,
        /// SaveConfig deletes the stored file instead of writing this model.
        /// </summary>
        private void SaveCurrentCredentials()
        {
            var config = new ConfigModel
            {
                DiscordId = TxtEmail.Text.Trim(),
                Email = TxtEmail.Text.Trim(),
                LicenseKey = TxtLicenseKey.Text.Trim(),
                TargetDirectory = TxtTargetDir.Text.Trim(),
                ServerUrl = "https://updates.example",
                RememberMe = ChkRememberMe.IsChecked == true,
                SelectedLanguage = LocalizationService.CurrentCode
            };

            CredentialService.SaveConfig(config);
        }

        /// <summary>
        /// Shows the launch button only when the folder exists and holds the editor executable;
        /// rerun whenever the folder changes or an update may have installed it.
        /// </summary>
        private void CheckLaunchEditorVisibility()
        {
            string targetDir = TxtTargetDir.Text.Trim();
            if (!string.IsNullOrWhiteSpace(targetDir) && System.IO.Directory.Exists(targetDir))
            {
                string exePath = System.IO.Path.Combine(targetDir, "nEditor.exe");
                BtnLaunchEditor.Visibility = System.IO.File.Exists(exePath) ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                BtnLaunchEditor.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The dialog opens at the current folder only if it exists, and a chosen folder rechecks
        /// the launch button.
        /// </summary>
        private void BtnBrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = LocalizationService.Get("TargetDirTooltip");
                if (!string.IsNullOrWhiteSpace(TxtTargetDir.Text) && System.IO.Directory.Exists(TxtTargetDir.Text))
                {
                    dialog.SelectedPath = TxtTargetDir.Text;
                }

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    TxtTargetDir.Text = dialog.SelectedPath;
                    CheckLaunchEditorVisibility();
                }
            }
        }

        /// <summary>
        /// Checks the inputs, authenticates, derives key C and lists the available releases. On any
        /// exception the releases stay cleared and Download stays disabled, and SetBusyState in
        /// finally always unlocks the inputs.
        /// </summary>
        private async void BtnVerifyLicense_Click(object sender, RoutedEventArgs e)
        {
            string email = TxtEmail.Text.Trim();
            string keyA = TxtLicenseKey.Text.Trim();
            string serverUrl = "https://updates.example";
            string targetDir = TxtTargetDir.Text.Trim();

            // Each failed check shows a warning, focuses the field at fault and returns before
            // anything is saved or sent.
            if (string.IsNullOrWhiteSpace(email))
            {
                System.Windows.MessageBox.Show(LocalizationService.Get("ErrorMissingEmail"), LocalizationService.Get("ErrorData"), MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtEmail.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(keyA))
            {
                System.Windows.MessageBox.Show(LocalizationService.Get("ErrorMissingKey"), LocalizationService.Get("ErrorData"), MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtLicenseKey.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(targetDir) || !System.IO.Directory.Exists(targetDir))
            {
                System.Windows.MessageBox.Show(LocalizationService.Get("ErrorMissingFolder"), LocalizationService.Get("ErrorFolder"), MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtTargetDir.Focus();
                return;
            }

            // Settings are saved before the network call, so they persist even when authentication
            // fails.
            SaveCurrentCredentials();
            SetBusyState(true, LocalizationService.Get("StatusVerifying"));
            // Results from an earlier verification are cleared first, so a failing run leaves no
            // stale release selectable.
            CmbVersions.ItemsSource = null;
            CmbVersions.IsEnabled = false;
            BtnDownloadUpdate.IsEnabled = false;
            TxtChangelog.Text = string.Empty;

            try
            {
                _validatedKeyB = await _updateService.AuthenticateAsync(serverUrl, email, keyA);
                // Key C depends on both the server's key B and the license key, and must be
                // computed before the versions request that sends it.
                _validatedKeyC = CryptoService.CalculateKeyC(_validatedKeyB, keyA);

                TxtStatus.Text = LocalizationService.Get("StatusFetchingReleases");
                var versions = await _updateService.GetVersionsAsync(serverUrl, email, _validatedKeyB, _validatedKeyC);

                if (versions.Count == 0)
                {
                    TxtStatus.Text = LocalizationService.Get("StatusNoVersions");
                    System.Windows.MessageBox.Show(LocalizationService.Get("StatusNoVersions"), LocalizationService.Get("InfoTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    CmbVersions.ItemsSource = versions;
                    CmbVersions.IsEnabled = true;
                    CmbVersions.SelectedIndex = 0;
                    BtnDownloadUpdate.IsEnabled = true;
                    TxtStatus.Text = LocalizationService.Format("StatusActiveFound", versions.Count);
                }
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"{LocalizationService.Get("ErrorAuth")}: {ex.Message}";
                System.Windows.MessageBox.Show(ex.Message, LocalizationService.Get("ErrorAuth"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetBusyState(false);
            }
        }

        private void CmbVersions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshChangelog();
        }

        /// <summary>
        /// Builds the details of the selected release with localized headings, substituting the
        /// no-changelog text when the release has none; with no release selected the box is
        /// cleared.
        /// </summary>
        private void RefreshChangelog()
        {
            if (CmbVersions.SelectedItem is ReleaseModel release)
            {
                string channel = release.CheckIsRc ? LocalizationService.Get("ChannelRc") : LocalizationService.Get("ChannelMain");
                string changelogText = $"{LocalizationService.Get("VersionTitle")}: {release.Version}\n" +
                                       $"{LocalizationService.Get("ChannelLabel")}: {channel}\n" +
                                       $"{LocalizationService.Get("ReleaseDateTitle")}: {release.FormattedReleaseDate}\n" +
                                       $"{LocalizationService.Get("SizeTitle")}: {release.FormattedSize}\n\n" +
                                       $"{LocalizationService.Get("ChangesTitle")}:\n" +
                                       $"{(string.IsNullOrWhiteSpace(release.Changelog) ? LocalizationService.Get("NoChangelog") : release.Changelog)}";
                TxtChangelog.Text = changelogText;
            }
            else
            {
                TxtChangelog.Text = string.Empty;
            }
        }

        /// <summary>
        /// Installs the selected release into the target folder with the keys from the last
        /// verification, reporting progress in the status line and progress bar.
        /// </summary>
        private async void BtnDownloadUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (!(CmbVersions.SelectedItem is ReleaseModel selectedRelease))
            {
                System.Windows.MessageBox.Show(LocalizationService.Get("ErrorSelectVersion"), LocalizationService.Get("InfoTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string email = TxtEmail.Text.Trim();
            string keyA = TxtLicenseKey.Text.Trim();
            string serverUrl = "https://updates.example";
            string targetDir = TxtTargetDir.Text.Trim();

            if (string.IsNullOrWhiteSpace(targetDir) || !System.IO.Directory.Exists(targetDir))
            {
                System.Windows.MessageBox.Show(LocalizationService.Get("ErrorMissingFolder"), LocalizationService.Get("ErrorFolder"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Check if editor is running
            if (Process.GetProcessesByName("nEditor").Length > 0)
            {
                // The user is asked to close the editor and confirm; Yes only continues if no
                // editor process remains, so answering Yes while it still runs aborts the update.
                var result = System.Windows.MessageBox.Show(LocalizationService.Get("ErrorEditorRunning"), LocalizationService.Get("WarningTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes)
                {
                    return;
                }
                if (Process.GetProcessesByName("nEditor").Length > 0)
                {
                    System.Windows.MessageBox.Show(LocalizationService.Get("ErrorEditorStillRunning"), LocalizationService.Get("InfoTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            // SetBusyState leaves the download button and release list alone, so they are disabled
            // here and re-enabled in finally.
            SetBusyState(true, LocalizationService.Get("StatusConnecting"));
            BtnDownloadUpdate.IsEnabled = false;
            CmbVersions.IsEnabled = false;

            _cts = new CancellationTokenSource();
            // Progress is created on the UI thread, so these callbacks run there and may touch
            // controls directly.
            var progress = new Progress<DownloadProgressReport>(report =>
            {
                PrgDownload.Value = report.Percentage;
                TxtProgressPercent.Text = $"{report.Percentage:0}%";

                // Reports carry English status prefixes, which are mapped to localized text;
                // anything else is shown as sent.
                if (report.StatusMessage.StartsWith("Downloading:"))
                {
                    // Byte counts become MiB by dividing by 1048576: with 5242880 bytes received
                    // and TotalBytes 0, the received count stands in for the unknown total, so 5.0
                    // is passed for both.
                    TxtStatus.Text = string.Format(LocalizationService.Get("StatusDownloadingFormat"), report.BytesReceived / 1048576.0, (report.TotalBytes > 0 ? report.TotalBytes : report.BytesReceived) / 1048576.0, report.SpeedBytesPerSecond / 1048576.0);
                }
                else if (report.StatusMessage.StartsWith("Connecting"))
                {
                    TxtStatus.Text = LocalizationService.Get("StatusConnecting");
                }
                else if (report.StatusMessage.StartsWith("Decrypting"))
                {
                    TxtStatus.Text = LocalizationService.Get("StatusDecrypting");
                }
                else if (report.StatusMessage.StartsWith("Extracting"))
                {
                    TxtStatus.Text = LocalizationService.Get("StatusExtracting");
                }
                else
                {
                    TxtStatus.Text = report.StatusMessage;
                }
            });

            try
            {
                int updatedFiles = await _updateService.DownloadAndApplyUpdateAsync(
                    serverUrl,
                    email,
                    keyA,
                    _validatedKeyB,
                    _validatedKeyC,
                    selectedRelease.Version,
                    targetDir,
                    progress,
                    _cts.Token);

                // The update may have added the editor executable, so the launch button is
                // rechecked.
                CheckLaunchEditorVisibility();

                System.Windows.MessageBox.Show(
                    LocalizationService.Format("StatusSuccess", selectedRelease.Version, updatedFiles),
                    LocalizationService.Get("SuccessTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (OperationCanceledException)
            {
                // Cancellation gets only a status message, no dialog.
                TxtStatus.Text = "Canceled.";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = ex.Message;
                System.Windows.MessageBox.Show(ex.Message, LocalizationService.Get("ErrorAuth"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The release list and download button come back even after a failure, so the user
                // can retry the same release.
                SetBusyState(false);
                BtnDownloadUpdate.IsEnabled = true;
                CmbVersions.IsEnabled = true;
            }
        }

        /// <summary>
        /// Starts the editor with the target folder as its working directory, so relative paths it
        /// uses resolve there; a missing executable shows its expected path.
        /// </summary>
        private void BtnLaunchEditor_Click(object sender, RoutedEventArgs e)
        {
            string targetDir = TxtTargetDir.Text.Trim();
            string exePath = System.IO.Path.Combine(targetDir, "nEditor.exe");

            if (!System.IO.File.Exists(exePath))
            {
                System.Windows.MessageBox.Show(exePath, LocalizationService.Get("ErrorFolder"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = targetDir
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, LocalizationService.Get("ErrorFolder"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Locks or unlocks the form inputs together; an empty message leaves the status text
        /// unchanged.
        /// </summary>
        private void SetBusyState(bool isBusy, string message = "")
        {
            BtnVerifyLicense.IsEnabled = !isBusy;
            TxtEmail.IsEnabled = !isBusy;
            TxtLicenseKey.IsEnabled = !isBusy;
            TxtTargetDir.IsEnabled = !isBusy;
            BtnBrowseFolder.IsEnabled = !isBusy;
            CmbLanguage.IsEnabled = !isBusy;
            
            if (!string.IsNullOrEmpty(message))
            {
                TxtStatus.Text = message;
            }
        }
    }
}
