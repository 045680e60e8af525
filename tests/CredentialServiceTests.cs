/*
 * Checks that saved login details round-trip through CredentialService without plain text on disk,
 * that clearing RememberMe removes the file, that a missing or unreadable file loads as empty
 * strings, and how ConfigModel picks its identifier. xUnit builds a new instance per test, so each
 * test gets its own data folder and starts with no saved file.
 */
using System;
using System.IO;
using System.Text;
using ixmeVex.Updater.Models;
using ixmeVex.Updater.Services;
using Xunit;

namespace ixmeVex.Updater.Tests
{
    public class CredentialServiceTests
    {
        /// <summary>
        /// The tests read or overwrite this path directly to look past the service.
        /// </summary>
        private readonly string _configFile;

        public CredentialServiceTests()
        {
            // Under Mono the local application data folder follows XDG_DATA_HOME, so the user's
            // real saved details are never touched.
            string dataHome = Path.Combine(Path.GetTempPath(), "updater-tests-" + Guid.NewGuid().ToString("N"));
            // The variable stays set for the whole process, but tests in this assembly run one at
            // a time, so no other test sees it change mid-run.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            _configFile = Path.Combine(dataHome, "nEditor", "updater_config.dat");
        }

        [Fact]
        public void RememberMeKeepsTheDetailsEncrypted()
        {
            var saved = new ConfigModel { DiscordId = "123456789", Email = "user@example.com", LicenseKey = "LICENCE-KEY-A", TargetDirectory = "/opt/editor", SelectedLanguage = "fr" };
            CredentialService.SaveConfig(saved);

            // Reading the raw bytes as UTF-8 shows that neither the email nor the licence key is
            // stored as plain text.
            string onDisk = Encoding.UTF8.GetString(File.ReadAllBytes(_configFile));
            Assert.DoesNotContain("user@example.com", onDisk);
            Assert.DoesNotContain("LICENCE-KEY-A", onDisk);

            var loaded = CredentialService.LoadConfig();
            Assert.Equal("123456789", loaded.DiscordId);
            Assert.Equal("user@example.com", loaded.Email);
            Assert.Equal("LICENCE-KEY-A", loaded.LicenseKey);
            Assert.Equal("/opt/editor", loaded.TargetDirectory);
            Assert.Equal("fr", loaded.SelectedLanguage);
            // RememberMe was never set on the saved model, yet it loads as true.
            Assert.True(loaded.RememberMe);
        }

        [Fact]
        public void SavingWithoutRememberMeDeletesTheFile()
        {
            // The default RememberMe keeps the file; the save below with it false must remove it.
            CredentialService.SaveConfig(new ConfigModel { Email = "user@example.com" });
            Assert.True(File.Exists(_configFile));

            CredentialService.SaveConfig(new ConfigModel { Email = "user@example.com", RememberMe = false });
            Assert.False(File.Exists(_configFile));
        }

        [Fact]
        public void MissingOrDamagedFileLoadsEmpty()
        {
            Assert.Equal(string.Empty, CredentialService.LoadConfig().Email);

            // Five arbitrary bytes in place of a saved config must load as empty fields rather
            // than throw.
            File.WriteAllBytes(_configFile, new byte[] { 1, 2, 3, 4, 5 });
            var loaded = CredentialService.LoadConfig();
            Assert.Equal(string.Empty, loaded.Email);
            Assert.Equal(string.Empty, loaded.LicenseKey);
        }

        [Fact]
        public void IdentifierPrefersANonBlankDiscordId()
        {
            // A non-blank DiscordId wins, one of only spaces falls back to Email, and with neither
            // the result is an empty string rather than null.
            Assert.Equal("123", new ConfigModel { DiscordId = "123", Email = "user@example.com" }.GetIdentifier());
            Assert.Equal("user@example.com", new ConfigModel { DiscordId = "  ", Email = "user@example.com" }.GetIdentifier());
            Assert.Equal(string.Empty, new ConfigModel { Email = null }.GetIdentifier());
        }
    }
}
