/*
 * Has the one shared QuikWorker, created on first use, clean up its log folder when the
 * application starts.
 */
using System.Windows;
using QuikLauncher.Singleton;

namespace QuikLauncher
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Singleton<QuikWorker>.Instance.CleanUpLogFolder();
        }
    }
}
