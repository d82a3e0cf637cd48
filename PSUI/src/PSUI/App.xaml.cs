/*
 * Starts the WPF application and, after the base startup has run, shows a new main window.
 */
using System.Windows;
using PSUI.Views;

namespace PSUI
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);
            new MainWindow().Show();
        }
    }
}
