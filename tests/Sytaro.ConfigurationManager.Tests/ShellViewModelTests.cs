/*
 * Checks that building a ShellViewModel with a screen and a service controller provider leaves
 * exactly one entry on the screen's navigation stack. That entry is a MasterTabViewModel whose
 * nine tabs come in a fixed order, with the first one selected.
 */
using System.Linq;
using System.ServiceProcess;
using ReactiveUI;
using Splat;
using Sytaro.ConfigurationManager.Providers;
using Sytaro.ConfigurationManager.ViewModels;
using Xunit;

namespace Sytaro.ConfigurationManager.Tests
{
    public class ShellViewModelTests
    {
        /// <summary>
        /// A minimal IScreen whose fresh RoutingState lets the test read what the constructor
        /// navigated to.
        /// </summary>
        private class Screen : IScreen
        {
            public RoutingState Router { get; } = new RoutingState();
        }

        [Fact]
        public void ShellViewModel_NavigatesToTheTabs()
        {
            // UpdateServerStatus returns Running. The same instance is registered with Splat's
            // locator, so anything resolving IServiceControllerProvider from there gets this
            // provider.
            var provider = new FakeServiceControllerProvider { UpdateServerStatus = ReactiveCommand.Create(() => ServiceControllerStatus.Running) };
            Locator.CurrentMutable.RegisterConstant(provider, typeof(IServiceControllerProvider));
            var screen = new Screen();

            new ShellViewModel(screen, provider);

            var tabs = Assert.IsType<MasterTabViewModel>(Assert.Single(screen.Router.NavigationStack));
            Assert.Equal(new[]
            {
                "Server Status", "Server Settings", "Self-Signed Certificates", "Identity Server Config", "Service Configuration",
                "Certificate Bindings", "Password Policy", "Active Directory Config", "Web API Config"
            }, tabs.TabItems.Select(tab => tab.Title));
            Assert.Same(tabs.TabItems[0], tabs.SelectedItem);
        }
    }
}
