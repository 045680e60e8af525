/*
 * Persists the updater form settings per Windows user: SaveConfig serializes the model to JSON,
 * encrypts it with DPAPI in current-user scope and writes it to a file under local application
 * data, and LoadConfig reverses those steps. Both use the same Entropy bytes and path, so a saved
 * file can be read back only on the same user account.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using ixmeVex.Updater.Models;

namespace ixmeVex.Updater.Services
{
    public static class CredentialService
    {
        /// <summary>
        /// Extra input to DPAPI; Unprotect fails unless it receives the same bytes that Protect
        /// used.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("nEditor.Updater.Entropy.2026");

        /// <summary>
        /// Creates the folder on first use, so callers can read or write without checking.
        /// </summary>
        private static string GetConfigFilePath()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "nEditor");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return Path.Combine(folder, "updater_config.dat");
        }

        public static void SaveConfig(ConfigModel config)
        {
            try
            {
                if (config == null)
                {
                    return;
                }

                string filePath = GetConfigFilePath();

                // Unchecked Remember me deletes any stored file instead of writing, so nothing is
                // kept on disk.
                if (!config.RememberMe)
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    return;
                }

                var serializer = new JavaScriptSerializer();
                string json = serializer.Serialize(config);
                
                byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(filePath, protectedBytes);
            }
            catch (Exception)
            {
            }
        }

        public static ConfigModel LoadConfig()
        {
            try
            {
                string filePath = GetConfigFilePath();
                if (!File.Exists(filePath))
                {
                    return new ConfigModel();
                }

                // Any failure here, such as a file from another user or one altered on disk, lands
                // in the catch and yields an empty model.
                byte[] unprotected = ProtectedData.Unprotect(File.ReadAllBytes(filePath), Entropy, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(unprotected);
                
                var serializer = new JavaScriptSerializer();
                return serializer.Deserialize<ConfigModel>(json) ?? new ConfigModel();
            }
            catch (Exception)
            {
                return new ConfigModel();
            }
        }
    }
}
