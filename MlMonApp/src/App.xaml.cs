using System.Windows;

namespace MlMonApp
{
    public partial class App : Application
    {
        // MainWindow hides itself and lives in the tray until it calls Shutdown(), so it is created
        // here and not shown (a StartupUri window would be shown after its constructor).
        private void App_Startup(object sender, StartupEventArgs e)
        {
            new MainWindow();
        }
    }
}
