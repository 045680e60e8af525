/*
 * Serializable holder for the updater's saved identity, license, folder, server and language
 * settings.
 */
using System;

namespace ixmeVex.Updater.Models
{
    [Serializable]
    public class ConfigModel
    {
        public string DiscordId { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string LicenseKey { get; set; } = string.Empty;
        public string TargetDirectory { get; set; } = string.Empty;
        public string ServerUrl { get; set; } = "https://updates.example";
        public bool RememberMe { get; set; } = true;
        public string SelectedLanguage { get; set; } = string.Empty;

        public string GetIdentifier()
        {
            // Prefers DiscordId when it has non-whitespace text, otherwise falls back to Email,
            // and returns an empty string rather than null when Email is null.
            return !string.IsNullOrWhiteSpace(DiscordId) ? DiscordId : (Email ?? string.Empty);
        }
    }
}
