/*
 * Hosts the configuration screens as tabs in one routable view model. The constructor builds the
 * tab list once, in a fixed order, and selects one tab by index. The UI binds to the TabItems and
 * SelectedItem properties, which raise change notifications when they are replaced.
 */
using System.Reactive;
using System.Collections.ObjectModel;
using ReactiveUI;
using Sytaro.Core.UI;

namespace Sytaro.ConfigurationManager.ViewModels
{
    public class MasterTabViewModel : ReactiveObject, IRoutableViewModel
    {
        #region Fields

        /// <summary>
        /// Holds every tab view model; each one shares the same host screen.
        /// </summary>
        private ObservableCollection<TabReactiveObject> _tabItems;
        private TabReactiveObject _selectedItem;
        #endregion Fields

        #region Properties

        public ObservableCollection<TabReactiveObject> TabItems
        {
            get
            {
                return _tabItems;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _tabItems, value);
            }
        }

        public TabReactiveObject SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedItem, value);
            }
        }

        #endregion Properties

        /// <summary>
        /// The order of the Add calls sets each tab's index. selectedTabIndex must be between 0 and
        /// 8, or the list indexer throws ArgumentOutOfRangeException.
        /// </summary>
        public MasterTabViewModel(IScreen screen, int selectedTabIndex = 0)
        {
            HostScreen = screen;
            TabItems = new ObservableCollection<TabReactiveObject>();
            TabItems.Add(new ServerStatusViewModel(screen, null));
            TabItems.Add(new ServerSettingsViewModel(screen, null));
            TabItems.Add(new CertificatesViewModel(screen, null));
            // The null provider argument makes this tab look up its service controller provider in
            // Splat's locator.
            TabItems.Add(new IdentityServerConfigurationViewModel(screen, null));
            TabItems.Add(new ApplicationServicesConfigurationViewModel(screen, null));
            TabItems.Add(new CertificateBindingsViewModel(screen));
            TabItems.Add(new PasswordPolicyViewModel(screen, null, null));
            TabItems.Add(new ActiveDirectoryConfigurationViewModel(screen, null));
            TabItems.Add(new WebAPIConfigurationViewModel(screen, null));
            // For example, selectedTabIndex 3 opens the Identity Server tab, and the default of 0
            // opens the server status tab.
            SelectedItem = TabItems[selectedTabIndex];
        }

        #region Implement IRoutableViewModel

        public IScreen HostScreen { get; protected set; }

        public string UrlPathSegment
        {
            get
            {
                // The fixed routing segment for the tab container.
                return "mastertab";
            }
        }
        #endregion Implement IRoutableViewModel
    }
}
