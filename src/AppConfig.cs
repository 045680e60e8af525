/*
 * Compile-time constants for the update server address, build label and development flag.
 */
namespace ixmeVex.Updater
{
    public static class AppConfig
    {
        public const string ServerUrl = "https://updates.example";
        public const string BuildName = "Production";
        public const bool IsDevelopment = false;
    }
}
