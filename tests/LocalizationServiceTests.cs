/*
 * Exercises the static LocalizationService: choosing a language through CurrentCode, its fallback
 * to English, the LanguageChanged event, the lookup and formatting fallbacks, and mapping the
 * thread's UI culture to a supported code. Because CurrentCode is shared state, each test sets it
 * itself before asserting.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using ixmeVex.Updater.Services;
using Xunit;

namespace ixmeVex.Updater.Tests
{
    public class LocalizationServiceTests
    {
        [Fact]
        public void EverySupportedLanguageIsKeptAndGivesItsOwnTexts()
        {
            // Select runs lazily, so ToList drives each assignment in turn; reading CurrentCode
            // back proves every listed code is accepted as given.
            var ready = LocalizationService.SupportedLanguages.Select(l =>
            {
                LocalizationService.CurrentCode = l.Code;
                Assert.Equal(l.Code, LocalizationService.CurrentCode);
                return LocalizationService.Get("StatusReady");
            }).ToList();

            Assert.Equal(9, ready.Distinct().Count());
            LocalizationService.CurrentCode = "de";
            Assert.Equal("Bereit.", LocalizationService.Get("StatusReady"));
        }

        [Theory]
        [InlineData("PL")]
        [InlineData("pl-PL")]
        [InlineData("xx")]
        public void UnknownOrUpperCaseCodeBecomesEnglish(string code)
        {
            // Setting German first means the "en" below comes from the fallback, not from a value
            // left by an earlier test. Assignment neither folds case nor trims a region, so "PL"
            // and "pl-PL" are refused just like "xx".
            LocalizationService.CurrentCode = "de";
            LocalizationService.CurrentCode = code;
            Assert.Equal("en", LocalizationService.CurrentCode);
            Assert.Equal("Ready.", LocalizationService.Get("StatusReady"));
        }

        [Fact]
        public void LanguageChangedFiresOnEveryAssignment()
        {
            int fired = 0;
            System.Action handler = () => fired++;
            LocalizationService.LanguageChanged += handler;
            try
            {
                LocalizationService.CurrentCode = "fr";
                // Repeating the same code, and an unknown code that falls back, still raise the
                // event each time.
                LocalizationService.CurrentCode = "fr";
                LocalizationService.CurrentCode = "xx";
            }
            finally
            {
                // The event is static, so the handler is removed even on failure to keep it from
                // counting in other tests.
                LocalizationService.LanguageChanged -= handler;
            }
            Assert.Equal(3, fired);
        }

        [Fact]
        public void GetAndFormatFallBack()
        {
            LocalizationService.CurrentCode = "pl";
            // An unknown key comes back as the key itself.
            Assert.Equal("NoSuchKey", LocalizationService.Get("NoSuchKey"));
            Assert.Equal("Licencja aktywna. Znaleziono 3 wersji.", LocalizationService.Format("StatusActiveFound", 3));
            // StatusSuccess needs {0} and {1}; one argument leaves the template as it is.
            Assert.Equal(LocalizationService.Get("StatusSuccess"), LocalizationService.Format("StatusSuccess", "1.0"));
        }

        [Theory]
        [InlineData("pl-PL", "pl")]
        [InlineData("ja-JP", "en")]
        public void DetectSystemLanguageMapsTheUiCulture(string culture, string expected)
        {
            // Unlike CurrentCode, DetectSystemLanguage maps a regional culture to its language,
            // and an unsupported one gives "en"; the thread's culture is restored afterwards.
            var saved = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            try
            {
                Assert.Equal(expected, LocalizationService.DetectSystemLanguage());
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = saved;
            }
        }
    }
}
