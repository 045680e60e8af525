/*
 * Static helpers: the debugger check returns false and EnsureSecurity does nothing.
 */
namespace ixmeVex.Updater.Services
{
    public static class SecurityService
    {
        public static bool IsDebuggerAttached()
        {
            return false;
        }

        public static void EnsureSecurity()
        {
        }
    }
}
