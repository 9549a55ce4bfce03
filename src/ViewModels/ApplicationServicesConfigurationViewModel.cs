/*
 * View model for a routable settings tab that shows and changes one service's HTTP and HTTPS
 * endpoint setup. Host and ports are read from an IServiceControllerProvider and combined into
 * throttled http and https URIs. Each time a URI changes, get-commands query the certificate
 * binding, the candidate certificates and the URL reservations through
 * Certificates.NetworkConfiguration and CertificateStoreHelper, and store the results in
 * properties. Add and remove commands make their change and then run the matching get-command
 * again, so the shown state is always re-read rather than assumed.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using Sytaro.ConfigurationManager.Models;
using Sytaro.ConfigurationManager.Providers;
using Sytaro.Core.UI;

namespace Sytaro.ConfigurationManager.ViewModels
{
    /// <summary>
    /// Navigated to through ReactiveUI routing under the fixed segment returned by UrlPathSegment;
    /// the title is set in the constructor.
    /// </summary>
    public class ApplicationServicesConfigurationViewModel : TabReactiveObject, IRoutableViewModel
    {
        /// <summary>
        /// Host and both ports are read-only mirrors of the provider, filled by ToProperty in the
        /// constructor.
        /// </summary>
        private ObservableAsPropertyHelper<string> _host;
        private ObservableAsPropertyHelper<int> _port;
        private ObservableAsPropertyHelper<int> _SSLPort;
        /// <summary>
        /// Set only from GetCertificateBindingCommand results; null means the query found no
        /// binding or had no secure address.
        /// </summary>
        private CertificateBinding _certificateBinding;
        private X509Certificate2Collection _availableCertificates;
        private X509Certificate2 _selectedCertificate;
        readonly ObservableAsPropertyHelper<bool> _foundCertificateBinding;
        readonly ObservableAsPropertyHelper<bool> _canAddCertificateBinding;
        readonly ObservableAsPropertyHelper<bool> _isLoading;
        readonly ObservableAsPropertyHelper<Uri> _secureAddress;
        readonly ObservableAsPropertyHelper<Uri> _address;
        /// <summary>
        /// Null when the http address has no reservation; replaced after every get, add or remove
        /// of the port reservation.
        /// </summary>
        private UrlReservation _portUrlReservation;
        /// <summary>
        /// Null when the https address has no reservation; set only from
        /// GetSSLPortUrlReservationCommand results.
        /// </summary>
        private UrlReservation _sslPortUrlReservation;
        readonly ReactiveCommand<Unit, CertificateBinding> _getCertificateBindingCommand;
        readonly ReactiveCommand<Unit, Unit> _removeCertificateBindingCommand;
        readonly ReactiveCommand<Unit, X509Certificate2Collection> _getAvailableCertificatesCommand;
        readonly ReactiveCommand<Unit, Unit> _addCertificateBindingCommand;
        readonly ReactiveCommand<Unit, UrlReservation> _getPortUrlReservationCommand;
        readonly ReactiveCommand<Unit, Unit> _addPortUrlReservationCommand;
        readonly ReactiveCommand<Unit, Unit> _removePortUrlReservationCommand;
        readonly ReactiveCommand<Unit, UrlReservation> _getSSLPortUrlReservationCommand;
        readonly ReactiveCommand<Unit, Unit> _addSSLPortUrlReservationCommand;
        readonly ReactiveCommand<Unit, Unit> _removeSSLPortUrlReservationCommand;
        /// <summary>
        /// Either injected or resolved from the Splat locator in the constructor.
        /// </summary>
        IServiceControllerProvider _serviceControllerProvider;

        /// <summary>
        /// Passed as the application id on every AddCertificateBinding call; it never changes.
        /// </summary>
        private Guid ApplicationId = new Guid("f8181093-640a-4b67-8dfc-129202675d42");

        public string Host
        {
            get { return _host.Value; }
        }

        public int Port
        {
            get { return _port.Value; }            
        }

        public int SSLPort
        {
            get { return _SSLPort.Value; }
        }

        public CertificateBinding CertificateBinding

        {
            get { return _certificateBinding; } 
            private set { this.RaiseAndSetIfChanged(ref _certificateBinding, value); }
        }

        /// <summary>
        /// Filled by GetAvailableCertificatesCommand and null when SecureAddress is null; the
        /// public setter also lets a view replace it.
        /// </summary>
        public X509Certificate2Collection AvailableCertificates
        {
            get { return _availableCertificates; }
            set { this.RaiseAndSetIfChanged(ref _availableCertificates, value); }
        }

        /// <summary>
        /// Chosen in the view; together with SecureAddress it decides whether
        /// AddCertificateBindingCommand can run.
        /// </summary>
        public X509Certificate2 SelectedCertificate
        {
            get { return _selectedCertificate; }
            set { this.RaiseAndSetIfChanged(ref _selectedCertificate, value); }
        }

        public bool FoundCertificateBinding
        {
            get { return _foundCertificateBinding.Value; }
        }

        /// <summary>
        /// True only when no binding is known and the binding query is not running.
        /// </summary>
        public bool CanAddCertificateBinding
        {
            get { return _canAddCertificateBinding.Value; }
        }

        /// <summary>
        /// Follows only GetCertificateBindingCommand, not the certificate list or reservation
        /// queries.
        /// </summary>
        public bool IsLoading
        {
            get { return _isLoading.Value; }
        }

        /// <summary>
        /// Null until the first throttled value arrives, and whenever Host and SSLPort do not form
        /// a valid absolute URI.
        /// </summary>
        public Uri SecureAddress
        {
            get { return _secureAddress.Value; }
        }

        public Uri Address
        {
            get { return _address.Value; }
        }

        public UrlReservation PortUrlReservation
        {
            get { return _portUrlReservation; } 
            private set { this.RaiseAndSetIfChanged(ref _portUrlReservation, value); }
        }

        public UrlReservation SSLPortUrlReservation
        {
            get { return _sslPortUrlReservation; }
            private set { this.RaiseAndSetIfChanged(ref _sslPortUrlReservation, value); }
        }

        public ReactiveCommand<Unit, CertificateBinding> GetCertificateBindingCommand
        {
            get { return _getCertificateBindingCommand; }
        }

        public ReactiveCommand<Unit, Unit> RemoveCertificateBindingCommand
        {
            get { return _removeCertificateBindingCommand; }
        }

        public ReactiveCommand<Unit, X509Certificate2Collection> GetAvailableCertificatesCommand
        {
            get { return _getAvailableCertificatesCommand; }
        }

        public ReactiveCommand<Unit, Unit> AddCertificateBindingCommand
        {
            get { return _addCertificateBindingCommand; }
        }

        public ReactiveCommand<Unit, UrlReservation> GetPortUrlReservationCommand
        {
            get { return _getPortUrlReservationCommand; }
        }

        public ReactiveCommand<Unit, Unit> AddPortUrlReservationCommand
        {
            get { return _addPortUrlReservationCommand; }
        }

        public ReactiveCommand<Unit, Unit> RemovePortUrlReservationCommand
        {
            get { return _removePortUrlReservationCommand; }
        }

        public ReactiveCommand<Unit, UrlReservation> GetSSLPortUrlReservationCommand
        {
            get { return _getSSLPortUrlReservationCommand; }
        }

        public ReactiveCommand<Unit, Unit> AddSSLPortUrlReservationCommand
        {
            get { return _addSSLPortUrlReservationCommand; }
        }

        public ReactiveCommand<Unit, Unit> RemoveSSLPortUrlReservationCommand
        {
            get { return _removeSSLPortUrlReservationCommand; }
        }

        #region Constructors
            /// <summary>
            /// When serviceControllerProvider is null, the provider registered with the Splat
            /// locator is used.
            /// </summary>
            public ApplicationServicesConfigurationViewModel(IScreen hostScreen, IServiceControllerProvider serviceControllerProvider = null)
        {
            HostScreen = hostScreen;
            _serviceControllerProvider = serviceControllerProvider 
                                         ?? Locator.Current.GetService<IServiceControllerProvider>();

            this.Title = "Service Configuration";

            // deferSubscription false subscribes at once, so Value holds the initial or provider
            // value before any view reads it.
            _host = this.WhenAnyValue(x => x._serviceControllerProvider.ConfiguredHostName)
                .ToProperty(this, x => x.Host, string.Empty, deferSubscription: false);

            _SSLPort = this.WhenAnyValue(x => x._serviceControllerProvider.ConfiguredServiceSecuredPort)
             .ToProperty(this, x => x.SSLPort, 0, deferSubscription: false);

            _port = this.WhenAnyValue(x => x._serviceControllerProvider.ConfiguredServiceUnsecuredPort)
             .ToProperty(this, x => x.Port, 0, deferSubscription: false);

            this._secureAddress = Observable
                .Throttle(this.WhenAnyValue(x => x.Host, x => x.SSLPort,
                (host, sslPort) =>
                {
                    Uri uri = null;
                    Uri.TryCreate($"https://{host}:{sslPort}", UriKind.Absolute, out uri);
                    return uri;
                }), TimeSpan.FromSeconds(0.5), RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.SecureAddress, deferSubscription: false);

            // Same construction as SecureAddress but with the http scheme and the unsecured Port.
            this._address = Observable
                .Throttle(this.WhenAnyValue(x => x.Host, x => x.Port,
                (host, port) => {
                    Uri uri = null;
                    Uri.TryCreate($"http://{host}:{port}", UriKind.Absolute, out uri);
                    return uri;
                }), TimeSpan.FromSeconds(0.5), RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.Address, deferSubscription: false);


            // ==================
            // Command Bindings
            // ==================
            // GetCertificateBindingCommand
            this._getCertificateBindingCommand = ReactiveCommand.CreateFromTask<CertificateBinding>(
                                                            GetCertificateBindingAsync);

            // Every SecureAddress change, null included, asks for the binding again; the command
            // itself returns null when there is no address. InvokeCommand skips an invocation
            // while the command cannot execute, which includes while it is already running.
            this.WhenAnyValue(vm => vm.SecureAddress)
                .Select(_ => Unit.Default)
                .InvokeCommand(this, vm => vm.GetCertificateBindingCommand);

            // Results from direct executions, such as the refresh after an add or remove, also
            // land in CertificateBinding through this subscription.
            this.GetCertificateBindingCommand
                .Subscribe(result => this.CertificateBinding = result);

            // Failures of the binding query are observed here and discarded, so they are not
            // rethrown by ReactiveUI's default handler; CertificateBinding keeps its previous
            // value in that case.
            this.GetCertificateBindingCommand.ThrownExceptions
                .Subscribe(ex => { });

            // AddCertificateBinding Command
            IObservable<bool> canAddCertificateBinding = this.WhenAnyValue(x => x.SelectedCertificate,
                                                                    x => x.SecureAddress,
                                                                    (cert, address) => cert != null && address != null);
            // Enabled only when a certificate is selected and a secure address exists. After
            // adding, the binding is read back so CertificateBinding and the derived flags reflect
            // the real state.
            this._addCertificateBindingCommand = ReactiveCommand.CreateFromTask(async () =>
                                                {
                                                    await AddCertificateBindingAsync();
                                                    await this.GetCertificateBindingCommand.Execute();
                                                }, canAddCertificateBinding);

            // RemoveCertificateBindingCommand
            this._removeCertificateBindingCommand = ReactiveCommand.CreateFromTask(async () =>
                                                    {
                                                        // Runs synchronously on the executing thread, unlike
                                                        // the other operations, and reads the address from
                                                        // the current CertificateBinding rather than from
                                                        // SecureAddress.
                                                        this.RemoveCertificateBinding();
                                                       await this.GetCertificateBindingCommand.Execute();
                                                    });

            // GetAvailableCertificatesCommand
            this._getAvailableCertificatesCommand = ReactiveCommand.CreateFromTask<X509Certificate2Collection>(
                                                        GetCertificatesAsync);

            // The candidate list is reloaded for each new secure address because the search is by
            // the address's host name.
            this.WhenAnyValue(vm => vm.SecureAddress)
                .Select(_ => Unit.Default)
                .InvokeCommand(this, vm => vm.GetAvailableCertificatesCommand);

            this.GetAvailableCertificatesCommand
                .Subscribe(result => this.AvailableCertificates = result);


            // GetPortUrlReservationCommand
            this._getPortUrlReservationCommand = ReactiveCommand.CreateFromTask<UrlReservation>(
                                                        GetPortUrlReservationAsync);

            // Subscribed before the trigger below is attached, so the first result from the
            // Address change is not missed.
            this.GetPortUrlReservationCommand
                .Subscribe(result => { this.PortUrlReservation = result; });

            // Address starts as null, so this first runs with no address and yields a null
            // reservation.
            this.WhenAnyValue(vm => vm.Address)
                .Select(_ => Unit.Default)
                .InvokeCommand(this, vm => vm.GetPortUrlReservationCommand);

            // AddPortUrlReservationCommand
            IObservable<bool> canAddPortUrlReservation = this.WhenAnyValue(vm => vm.Address)
                                                            .Select(address => address != null);

            // Can run only when Address is not null, since AclUrl dereferences it.
            this._addPortUrlReservationCommand = ReactiveCommand.CreateFromTask(async () =>
                                                {
                                                    await AddPortUrlReservationAsync();
                                                    await this.GetPortUrlReservationCommand.Execute();
                                                }, canAddPortUrlReservation);

            // RemovePortUrlReservationCommand
            this._removePortUrlReservationCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await this.RemovePortUrlReservationAsync();
                await this.GetPortUrlReservationCommand.Execute();
            });

            // GetSSLPortUrlReservationCommand
            this._getSSLPortUrlReservationCommand = ReactiveCommand.CreateFromTask<UrlReservation>(
                                                        GetSSLPortUrlReservationAsync);

            // Mirrors the plain port wiring, but keyed to SecureAddress and SSLPortUrlReservation.
            this.GetSSLPortUrlReservationCommand
                .Subscribe(result => { this.SSLPortUrlReservation = result; });

            this.WhenAnyValue(vm => vm.SecureAddress)
                .Select(_ => Unit.Default)
                .InvokeCommand(this, vm => vm.GetSSLPortUrlReservationCommand);

            // AddSSLPortUrlReservationCommand
            IObservable<bool> canAddSSLPortUrlReservation = this.WhenAnyValue(vm => vm.SecureAddress)
                .Select(address => address != null);

            // Enabled only while SecureAddress is not null; after adding, the reservation is read
            // back.
            this._addSSLPortUrlReservationCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await AddSSLPortUrlReservationAsync();
                await this.GetSSLPortUrlReservationCommand.Execute();
            }, canAddSSLPortUrlReservation);

            // RemoveSSLPortUrlReservationCommand
            this._removeSSLPortUrlReservationCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // Deletes the https reservation, then re-reads it so SSLPortUrlReservation is
                // refreshed.
                await this.RemoveSSLPortUrlReservationAsync();
                await this.GetSSLPortUrlReservationCommand.Execute();
            });

            // Drives IsLoading, which CanAddCertificateBinding combines with the current binding.
            this._isLoading = this.GetCertificateBindingCommand.IsExecuting
                                    .ToProperty(this, x => x.IsLoading, deferSubscription: false);

            // A null binding, either none found or no secure address, makes this false.
            this._foundCertificateBinding = this.WhenAnyValue(x => x.CertificateBinding)
                .Select(x => x != null)
                .ToProperty(this, x => x.FoundCertificateBinding, deferSubscription: false);

            // Add is offered only when nothing is bound and no query is running, so the view does
            // not offer it while a result is still pending.
            this._canAddCertificateBinding = this.WhenAnyValue(x => x.CertificateBinding,
                                                x => x.IsLoading,
                                                (cert, loading) => cert == null && !loading)
                    .ToProperty(this, x => x.CanAddCertificateBinding, deferSubscription: false);
        }
        #endregion

        #region Command methods
        /// <summary>
        /// Returns null when there is no secure address or the port has no binding. Otherwise the
        /// thumbprint from the response's CertificateHash is used to load the certificate, which is
        /// paired with the current SecureAddress. The network and store calls run on the thread
        /// pool to keep the UI thread free.
        /// </summary>
        private async Task<CertificateBinding> GetCertificateBindingAsync()
        {
            if (this.SecureAddress == null)
                return null;

            return await Task.Run(() =>
            {
                var getbindingResponse = Certificates.NetworkConfiguration.GetCertificateBinding(this.SecureAddress);
                if (!getbindingResponse.PortHasBinding)
                    return null;

                var cert = Certificates.CertificateStoreHelper.LoadCertificateByThumbprint(getbindingResponse.CertificateHash);

                return new CertificateBinding(this.SecureAddress, cert);
            });
        }

        /// <summary>
        /// Deletes by the address stored in the current binding, not by whatever SecureAddress now
        /// holds.
        /// </summary>
        private void RemoveCertificateBinding()
        {
            Certificates.NetworkConfiguration
                .DeleteCertificateBinding(this.CertificateBinding.Address);
        }

        /// <summary>
        /// Binds SelectedCertificate's thumbprint to SecureAddress under ApplicationId; the
        /// command's canExecute requires both to be non-null.
        /// </summary>
        private async Task AddCertificateBindingAsync()
        {
            await Task.Run(() =>
            {
                Certificates.NetworkConfiguration
                                .AddCertificateBinding(this.SecureAddress, this.ApplicationId, this.SelectedCertificate.Thumbprint);
            });
        }


        /// <summary>
        /// Returns null with no secure address; otherwise searches by the address's host name with
        /// expired certificates excluded.
        /// </summary>
        private async Task<X509Certificate2Collection> GetCertificatesAsync()
        {
            if (this.SecureAddress == null)
                return null;

            return await Task.Run(() => 
            {
                return Certificates.CertificateStoreHelper.FindCertificatesBySubjectName(this.SecureAddress.Host, false, excludeExpired: true);
            });
        }

        /// <summary>
        /// Reservations are looked up by the wildcard form from AclUrl, so only scheme and port
        /// matter, not the host.
        /// </summary>
        private async Task<UrlReservation> GetPortUrlReservationAsync()
        {
            if (this.Address == null)
                return null;

            return await GetUrlReservationAsync(AclUrl(this.Address));            
        }

        /// <summary>
        /// Same lookup as the plain port, built from SecureAddress so the scheme is https.
        /// </summary>
        private async Task<UrlReservation> GetSSLPortUrlReservationAsync()
        {
            if (this.SecureAddress == null)
                return null;

            return await GetUrlReservationAsync(AclUrl(this.SecureAddress));
        }

        /// <summary>
        /// Returns a UrlReservation holding the reserved URL and its user when the URL is reserved,
        /// and null otherwise.
        /// </summary>
        private async Task<UrlReservation> GetUrlReservationAsync(string url)
        {
            return await Task.Run(() =>
            {
                var urlReservationResponse = Certificates.NetworkConfiguration.GetUrlReservation(url);
                if (urlReservationResponse.UrlIsReserved)
                    return new UrlReservation(urlReservationResponse.ReservedURL,
                                                urlReservationResponse.User);

                return null;
            });
        }

        /// <summary>
        /// Relies on the command's canExecute for a non-null Address, because AclUrl reads its
        /// members.
        /// </summary>
        private async Task AddPortUrlReservationAsync()
        {
            await this.AddUrlReservationAsync(AclUrl(this.Address));
        }

        private async Task AddSSLPortUrlReservationAsync()
        {
            await this.AddUrlReservationAsync(AclUrl(this.SecureAddress));
        }

        /// <summary>
        /// The reservation is always granted to the "Everyone" principal.
        /// </summary>
        private async Task AddUrlReservationAsync(string url)
        {
            await Task.Run(() =>
            {
                Certificates.NetworkConfiguration
                                .AddUrlReservation(url, "Everyone");
            });
        }

        /// <summary>
        /// Reads Address without a null check; the remove command has no canExecute guard.
        /// </summary>
        private async Task RemovePortUrlReservationAsync()
        {
            await this.RemoveUrlReservationAsync(AclUrl(this.Address));
        }

        /// <summary>
        /// Reads SecureAddress without a null check, like the plain port removal.
        /// </summary>
        private async Task RemoveSSLPortUrlReservationAsync()
        {
            await this.RemoveUrlReservationAsync(AclUrl(this.SecureAddress));
        }

        /// <summary>
        /// The delete call runs on the thread pool; its result is seen only through the following
        /// get-command.
        /// </summary>
        private async Task RemoveUrlReservationAsync(string url)
        {
            await Task.Run(() =>
            {
                Certificates.NetworkConfiguration
                                .DeleteUrlReservation(url);
            });
        }
        #endregion

        #region Helpers
        static string AclUrl(Uri address)
        {
            return $"{address.Scheme}://+:{address.Port}/";
        }
        #endregion

        /// <summary>
        /// Set once in the constructor from the screen that hosts this view model.
        /// </summary>
        public IScreen HostScreen { get; private set; }
        /// <summary>
        /// The route segment is a constant and does not depend on state.
        /// </summary>
        public string UrlPathSegment
        {
            get { return "ApplicationServicesConfiguration"; }
        }
    }
}
