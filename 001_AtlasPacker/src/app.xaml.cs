/*
 * Hooks application startup to fetch update info and clear temporary data before the base startup
 * runs, and hooks exit to save settings.
 */
using System.Windows;
using System.Windows.Interop;


namespace AtlasPacker
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            // This runs after base.OnExit, so the Exit event handlers finish before settings are
            // written.
            AtlasPackerApp.SaveSettings();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            AtlasPackerApp.GetUpdateInfo(false);

            AtlasPackerApp.ClearTemp();

            base.OnStartup(e);
        }
    }
}
