/*
 * Backs a configuration tab that switches the WebAPIEnabled appSetting in the service's config
 * file, loads the Web API client list while that switch is on, and manages the HTTPS certificate
 * binding on the Web API address. The address comes from the service controller provider's
 * FullWebAPIUrl and drives the rest. Each new address re-reads the current binding and re-searches
 * the certificate store for certificates matching its host. Adding or removing a binding re-reads
 * it afterwards. Most failures are reported through each command's ThrownExceptions handler with a
 * message box and a log entry.
 */
using IdentityServer3.Core.Models;
using Sytaro.Certificates;
using Sytaro.ConfigurationManager.Models;
using Sytaro.ConfigurationManager.Providers;
using Sytaro.Core.Common;
using Sytaro.Core.UI;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Sytaro.ConfigurationManager.ViewModels
{
    /// <summary>
    /// Commands are created once in the constructor and chained with observables there, so the
    /// order of setup matters: GetCertificateBindingCommand must exist before the add and remove
    /// commands pipe their results into it.
    /// </summary>
    public class WebAPIConfigurationViewModel : TabReactiveObject, IRoutableViewModel
    {
        #region Private Properties

        /// <summary>
        /// Fixed GUID passed as the application id whenever a certificate binding is added.
        /// </summary>
        Guid ApplicationId = Guid.Parse("f8181093-640a-4b67-8dfc-129202675d42");
        /// <summary>
        /// Created here rather than injected, so every instance reads the client list through its
        /// own provider.
        /// </summary>
        WebAPIConfigProvider _webAPIConfigProvider = new WebAPIConfigProvider();
        IServiceControllerProvider _serviceControllerProvider;
        bool _webAPIEnabled = false;
        string _clientId;
        string _clientSecret;
        public IEnumerable<Client> _clientList;
        public Client _selectedClient;


        private ObservableAsPropertyHelper<bool> _showClientDetails;
        private ObservableAsPropertyHelper<bool> _showClientInfo;

        private CertificateBinding _certificateBinding;
        private X509Certificate2Collection _availableCertificates;
        private X509Certificate2 _selectedCertificate;
        private readonly ObservableAsPropertyHelper<bool> _canAddCertificateBinding;
        private readonly ObservableAsPropertyHelper<bool> _isLoading;
        private readonly ObservableAsPropertyHelper<Uri> _webAPIAddress;
        private readonly ObservableAsPropertyHelper<string> _swaggerUrl;
        private readonly ReactiveCommand<Unit, Unit> _loadConfig;
        private readonly ReactiveCommand<Unit, Unit> _setConfigWebAPIEnabled;
        private readonly ReactiveCommand<Unit, Unit> _webAPIEnabledCheck;
        private readonly ReactiveCommand<Unit, Unit> _getCertificateBindingCommand;
        private readonly ReactiveCommand<Unit, IGenericResponse> _removeCertificateBindingCommand;
        private readonly ReactiveCommand<Unit, X509Certificate2Collection> _getAvailableCertificatesCommand;
        private readonly ReactiveCommand<Unit, Unit> _addCertificateBindingCommand;
        #endregion

        #region Public Properties
        public string ClientId
        {
            get
            {
                return _clientId;
            }
            private set
            {
                this.RaiseAndSetIfChanged(ref _clientId, value);
            }
        }

        public string ClientSecret
        {
            get
            {
                return _clientSecret;
            }
            private set
            {
                this.RaiseAndSetIfChanged(ref _clientSecret, value);
            }
        }

        public bool WebAPIEnabled
        {
            get
            {
                return _webAPIEnabled;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _webAPIEnabled, value);
            }
        }

        public IEnumerable<Client> ClientList
        {
            get
            {
                return _clientList;
            }
            private set
            {
                this.RaiseAndSetIfChanged(ref _clientList, value);
            }
        }
        public Client SelectedClient
        {
            get { return _selectedClient; }
            private set
            {
                this.RaiseAndSetIfChanged(ref _selectedClient, value);
            }
        }

        /// <summary>
        /// Computed in the constructor: true only when a client is selected and the Web API is
        /// enabled.
        /// </summary>
        public bool ShowClientDetails
        {
            get
            {
                return _showClientDetails.Value;
            }
        }

        public bool ShowClientInfo
        {
            get
            {
                return _showClientInfo.Value;
            }
        }

        public CertificateBinding CertificateBinding
        {
            get { return _certificateBinding; }
            private set
            {
                this.RaiseAndSetIfChanged(ref _certificateBinding, value);
            }
        }

        public X509Certificate2Collection AvailableCertificates
        {
            get { return _availableCertificates; }
            set
            {
                this.RaiseAndSetIfChanged(ref _availableCertificates, value);
            }
        }

        public X509Certificate2 SelectedCertificate
        {
            get { return _selectedCertificate; }
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedCertificate, value);
            }
        }

        /// <summary>
        /// True while no binding is known and no binding read is running. This is separate from the
        /// add command's own guard, which needs a selected certificate and an address.
        /// </summary>
        public bool CanAddCertificateBinding
        {
            get { return _canAddCertificateBinding.Value; }
        }

        public bool IsLoading
        {
            get { return _isLoading.Value; }
        }

        /// <summary>
        /// Null whenever FullWebAPIUrl is not an absolute URI, and the binding lookup, certificate
        /// search and swagger link all treat null as "no address".
        /// </summary>
        public Uri WebAPIAddress
        {
            get { return _webAPIAddress.Value; }
        }

        public string SwaggerUrl
        {
            get { return _swaggerUrl.Value; }
        }

        public ReactiveCommand<Unit, Unit> LoadConfig
        {
            get => _loadConfig;
        }
        public ReactiveCommand<Unit, Unit> SetConfigWebAPIEnabled
        {
            get => _setConfigWebAPIEnabled;
        }

        public ReactiveCommand<Unit, Unit> WebAPIEnabledCheck
        {
            get => _webAPIEnabledCheck;
        }

        public ReactiveCommand<Unit, Unit> GetCertificateBindingCommand
        {
            get => _getCertificateBindingCommand;
        }

        public ReactiveCommand<Unit, IGenericResponse> RemoveCertificateBindingCommand
        {
            get => _removeCertificateBindingCommand;
        }

        public ReactiveCommand<Unit, X509Certificate2Collection> GetAvailableCertificatesCommand
        {
            get => _getAvailableCertificatesCommand;
        }

        public ReactiveCommand<Unit, Unit> AddCertificateBindingCommand
        {
            get => _addCertificateBindingCommand;
        }

        public IScreen HostScreen
        {
            get;
            private set;
        }

        public string UrlPathSegment
        {
            get
            {
                return "ActiveDirectoryConfiguration";
            }
        }
        #endregion
        public WebAPIConfigurationViewModel(IScreen hostScreen, IServiceControllerProvider serviceControllerProvider = null)
        {
            HostScreen = hostScreen;
            // An explicitly passed provider wins; otherwise the one registered with the Splat
            // locator is used. Its ConfigurationFilePath and FullWebAPIUrl feed every config read
            // and the address.
            _serviceControllerProvider = serviceControllerProvider ?? Locator.Current.GetService<IServiceControllerProvider>();


            Title = "Web API Config";

            //***** Set or Enable/Disable Web API
            _setConfigWebAPIEnabled = ReactiveCommand.Create(() =>
            {
                // The writer reports its own failure; the switch then shows the saved value again.
                if (!ServiceControllerProvider.SetConfigurationValueAppSettingsSection(_serviceControllerProvider.ConfigurationFilePath, "appSettings", "WebAPIEnabled", WebAPIEnabled.ToString()))
                {
                    // Executing the check reads the stored value back into WebAPIEnabled, so the
                    // UI switch no longer claims a state that was not saved.
                    WebAPIEnabledCheck.Execute().Subscribe();
                }
            });

            _setConfigWebAPIEnabled.ThrownExceptions.Subscribe(ex =>
            {
                // Failures from this command are written only to the console, with no message box
                // or log entry.
                Console.WriteLine("Error in _setConfigWebAPIEnabled!");
            });


            //***** Read whether the Web API is enabled
            _webAPIEnabledCheck = ReactiveCommand.Create(() =>
            {
                // An empty or unparseable value falls back to false. The saved text comes from
                // bool.ToString, e.g. "True", which bool.TryParse reads back case-insensitively.
                string webAPIEnabledValue = ServiceControllerProvider.GetConfigurationValue(_serviceControllerProvider.ConfigurationFilePath, "appSettings", "WebAPIEnabled", true);

                bool result = false;

                if (!string.IsNullOrEmpty(webAPIEnabledValue))
                {
                    bool.TryParse(webAPIEnabledValue, out result);
                }

                WebAPIEnabled = result;
            });

            _loadConfig = ReactiveCommand.Create(() =>
            {
                // Replaces the whole list; any exception surfaces through the handler below.
                ClientList = _webAPIConfigProvider.GetWebAPIClientListConfig();
            });

            _loadConfig.ThrownExceptions.Subscribe(ex =>
            {
                MessageBox.Show(ex.Message, "Error loading Web API clients");
                this.Log().ErrorException("Error loading Web API clients", ex);
            });

            // Subscribing to the results has no side effect of its own; loading is triggered by
            // the WebAPIEnabled pipeline further down.
            _loadConfig.Subscribe();


            //***** When API URL changes update binding
            _webAPIAddress = this.WhenAnyValue(x => x._serviceControllerProvider.FullWebAPIUrl)
                .Select(x => StringToURIConverter(x))
                .ToProperty(this, x => x.WebAPIAddress);

            _swaggerUrl = this.WhenAnyValue(x => x.WebAPIAddress)
                .Select(address =>
                {
                    // With no address, the swagger link is an empty string rather than null.
                    return address != null ? $"{address}/swagger/ui/index" : string.Empty;
                })
                .ToProperty(this, x => x.SwaggerUrl);

            _getCertificateBindingCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // Runs off the UI thread inside GetCertificateBindingAsync, and a null result
                // means no address or no binding on that port.
                CertificateBinding = await GetCertificateBindingAsync();
            });

            _getCertificateBindingCommand.Subscribe();

            _getCertificateBindingCommand.ThrownExceptions.Subscribe(ex =>
            {
                MessageBox.Show(ex.Message, "Error getting certificate binding");
                this.Log().ErrorException("Error getting certificate binding", ex);
            });

            // WhenAnyValue also emits the current address at construction, so one binding read
            // happens immediately. InvokeCommand skips emissions while the command cannot execute,
            // including while a previous read is still running.
            this.WhenAnyValue(vm => vm.WebAPIAddress)
                .Select(_ => Unit.Default)
                .InvokeCommand(this, vm => vm.GetCertificateBindingCommand);

            // The add command is enabled only with both a chosen certificate and a usable address.
            // That also makes SelectedCertificate non-null when AddCertificateBindingAsync starts.
            var canAddBinding = this.WhenAnyValue(
                x => x.SelectedCertificate,
                x => x.WebAPIAddress,
                (cert, address) => cert != null && address != null);

            _addCertificateBindingCommand = ReactiveCommand.CreateFromTask(
                async () =>
                {
                    this.Log().Debug("Adding Identity Server Certificate Binding");
                    await AddCertificateBindingAsync();
                }, canAddBinding);

            // Each successful add re-reads the binding so CertificateBinding reflects the new
            // state. A failed add emits no result and so triggers no refresh.
            _addCertificateBindingCommand.InvokeCommand(GetCertificateBindingCommand);

            _addCertificateBindingCommand.Subscribe();

            _addCertificateBindingCommand.ThrownExceptions.Subscribe(ex =>
            {
                MessageBox.Show(ex.Message, "Error adding certificate binding");
                this.Log().ErrorException("Error adding certificate binding", ex);
            });

            _removeCertificateBindingCommand = ReactiveCommand.CreateFromTask(
                () =>
                {
                    // The network call runs on a worker thread. It expects CertificateBinding to
                    // be set, because its Address is the one removed.
                    return Task.Run(() =>
                    {
                        return RemoveCertificateBinding();
                    });
                }
            );

            // Only a normal exit refreshes the binding; otherwise the existing binding stays shown
            // and the response text is displayed below.
            _removeCertificateBindingCommand
                .Where(x => x.IsNormalExit)
                .Select(x => Unit.Default)
                .InvokeCommand(GetCertificateBindingCommand);

            _removeCertificateBindingCommand.Subscribe(response =>
            {
                if (response.IsNormalExit)
                {
                }
                else
                {
                    MessageBox.Show(response.Response, "Error removing certificate");
                }
            });

            _removeCertificateBindingCommand.ThrownExceptions.Subscribe(ex =>
            {
                MessageBox.Show(ex.Message, "Error removing certificate binding");
                this.Log().ErrorException("Error removing certificate binding", ex);
            });

            // Returns null when there is no address; those nulls are filtered out below, so
            // AvailableCertificates keeps its previous value.
            _getAvailableCertificatesCommand = ReactiveCommand.CreateFromTask(GetCertificatesAsync);

            _getAvailableCertificatesCommand
                .Where(x => x != null)
                .Subscribe(result =>
                {
                    AvailableCertificates = result;
                });

            // Same trigger as the binding read, including the initial emission, so the certificate
            // list is also searched once at construction.
            this.WhenAnyValue(vm => vm.WebAPIAddress)
                .Select(_ => Unit.Default)
                .InvokeCommand(this, vm => vm.GetAvailableCertificatesCommand);

            // IsLoading follows only the binding read; certificate searches and add/remove calls
            // do not set it.
            _isLoading = GetCertificateBindingCommand.IsExecuting.ToProperty(this, x => x.IsLoading);

            _canAddCertificateBinding = this.WhenAnyValue(
                x => x.CertificateBinding,
                x => x.IsLoading,
                (cert, loading) => cert == null && !loading)
                .ToProperty(this, x => x.CanAddCertificateBinding);


            // Only a switch to true reloads clients. The initial false emits nothing through the
            // filter, so no load runs at construction unless the flag starts true.
            this.WhenAnyValue(x => x.WebAPIEnabled)
                .Where(x => x)
                .Select(_ => Unit.Default)
                .InvokeCommand(this, x => x.LoadConfig);

            // Skip(1) drops the value WhenAnyValue emits at subscription, so constructing the view
            // model never writes to the config file. Each later change, including one made by
            // WebAPIEnabledCheck, is saved.
            this.WhenAnyValue(x => x.WebAPIEnabled)
                .Skip(1)
                .Select(_ => Unit.Default)
                .InvokeCommand(this, x => x.SetConfigWebAPIEnabled);

            //***** Show Component if Web API is enabled and an item is selected
            _showClientDetails = this.WhenAnyValue(
                x => x.SelectedClient,
                y => y.WebAPIEnabled,
                (x, y) =>
                {
                    // A missing selection hides the details regardless of the enabled flag.
                    if (x == null)
                    {
                        return false;
                    }
                    else
                    {
                        return y;
                    }            
                })
                .ToProperty(this, x => x.ShowClientDetails);

            // Mirrors WebAPIEnabled as a read-only property for the view.
            _showClientInfo = this.WhenAnyValue(x => x.WebAPIEnabled)
            .ToProperty(this, x => x.ShowClientInfo);
        }

        #region Private Methods
        /// <summary>
        /// Uri.TryCreate leaves result null on failure, so null, an empty string or a relative path
        /// all give null instead of an exception.
        /// </summary>
        private static Uri StringToURIConverter(string input)
        {
            Uri result = null;
            Uri.TryCreate(input, UriKind.Absolute, out result);
            return result;
        }

        /// <summary>
        /// Returns null without any network call when there is no address.
        /// </summary>
        private async Task<CertificateBinding> GetCertificateBindingAsync()
        {
            if (WebAPIAddress == null)
            {
                return null;
            }

            return await Task.Run(() =>
            {
                // Asks the network configuration for whatever binding exists on the address's
                // endpoint; PortHasBinding false means nothing is bound there.
                var response = NetworkConfiguration.GetCertificateBinding(WebAPIAddress);

                if (!response.PortHasBinding)
                {
                    return null;
                }

                // The binding stores only the certificate hash, so the certificate object is
                // looked up in the store by that thumbprint.
                var cert = CertificateStoreHelper.LoadCertificateByThumbprint(response.CertificateHash);

                // Pairs the current address with the found certificate; CertificateBinding.Address
                // is later the target of RemoveCertificateBinding.
                return new CertificateBinding(WebAPIAddress, cert);
            });
        }

        private IGenericResponse RemoveCertificateBinding()
        {
            // Runs on the worker thread started by the remove command; its response decides
            // whether the binding is re-read.
            return NetworkConfiguration.DeleteCertificateBinding(CertificateBinding.Address);
        }

        private async Task AddCertificateBindingAsync()
        {
            await Task.Run(() =>
            {
                // Binds the selected certificate's thumbprint to the current address under the
                // fixed ApplicationId. Exceptions propagate to the add command's ThrownExceptions.
                NetworkConfiguration.AddCertificateBinding(WebAPIAddress, ApplicationId, SelectedCertificate.Thumbprint);
            });
        }

        private async Task<X509Certificate2Collection> GetCertificatesAsync()
        {
            // Guards both a missing address and an empty original string before the host is used.
            if (WebAPIAddress == null || string.IsNullOrEmpty(WebAPIAddress.OriginalString))
            {
                return null;
            }

            return await Task.Run(() => CertificateStoreHelper.FindCertificatesBySubjectName(WebAPIAddress.Host, false, true));
        }
        #endregion
    }
}
