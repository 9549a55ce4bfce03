/*
 * Starts the program: the bootstrapper registers its parts, and the window registered for the
 * shell view model is shown.
 */
using System.Windows;
using ReactiveUI;
using Splat;
using Sytaro.ConfigurationManager.Bootstrapper;
using Sytaro.ConfigurationManager.ViewModels;

namespace Sytaro.ConfigurationManager
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            new AppBootstrapper();
            var shell = (Window)Locator.Current.GetService<IViewFor<ShellViewModel>>();
            MainWindow = shell;
            shell.Show();
        }
    }
}
