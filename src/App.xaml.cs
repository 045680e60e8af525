/*
 * Starts the WPF application, adding nothing beyond the base startup.
 */
using System.Windows;

namespace ixmeVex.Updater
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
        }
    }
}
