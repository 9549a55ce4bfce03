/*
 * Manages the Identity Server tab: it shows the configured authority URL and client secret, and
 * lets the user view, add or remove the HTTPS certificate binding on that URL's port. The
 * authority URL comes from the service controller provider and is turned into SecureAddress after
 * a half-second pause. Each new SecureAddress runs two lookups: one for the current certificate
 * binding and one for certificates whose subject matches the host. Adding a binding and removing
 * one both end by running the binding lookup again, so CertificateBinding always shows the result
 * of the latest lookup. Network and certificate-store calls run on Task.Run so the UI thread is
 * not blocked.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Linq;
using System.Configuration;
using System.Security.Principal;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using ReactiveUI;
using Splat;
using Sytaro.Certificates;
using Sytaro.Core.Common;
using Sytaro.Core.UI;
using Sytaro.ConfigurationManager.Models;
using Sytaro.ConfigurationManager.Providers;
using System.Linq.Expressions;

namespace Sytaro.ConfigurationManager.ViewModels
{
    /// <summary>
    /// A routable tab view model whose reactive pipelines are all set up in the constructor, so the
    /// state is ready as soon as the tab is created.
    /// </summary>
    public class IdentityServerConfigurationViewModel : TabReactiveObject, IRoutableViewModel
    {
        #region Fields

        /// <summary>
        /// Follows the provider's ConfiguredIdentityAuthorityUrl and starts as an empty string.
        /// </summary>
        private readonly ObservableAsPropertyHelper<string> _identityAuthorityUrl;
        private readonly ObservableAsPropertyHelper<string> _identityClientSecret;
        /// <summary>
        /// Null when the last lookup found no binding on the port, or when there was no valid
        /// address to look up.
        /// </summary>
        private CertificateBinding _certificateBinding = null;
        private System.Security.Cryptography.X509Certificates.X509Certificate2Collection _availableCertificates = null;
        private System.Security.Cryptography.X509Certificates.X509Certificate2 _selectedCertificate = null;

        // Computed state values
        private readonly ObservableAsPropertyHelper<bool> _canAddCertificateBinding;
        /// <summary>
        /// True only while GetCertificateBindingCommand is running.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _isLoading;
        /// <summary>
        /// The authority URL parsed as an absolute Uri, or null when it does not parse.
        /// </summary>
        private readonly ObservableAsPropertyHelper<Uri> _secureAddress;
        #endregion Fields
        #region Properties

        public string IdentityAuthorityUrl => _identityAuthorityUrl.Value;

        public string IdentityClientSecret => _identityClientSecret.Value;

        public CertificateBinding CertificateBinding
        {
            get
            {
                return _certificateBinding;
            }
            private set
            {
                this.RaiseAndSetIfChanged(ref _certificateBinding, value);
            }
        }

        public System.Security.Cryptography.X509Certificates.X509Certificate2Collection AvailableCertificates
        {
            get
            {
                return _availableCertificates;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _availableCertificates, value);
            }
        }

        public System.Security.Cryptography.X509Certificates.X509Certificate2 SelectedCertificate
        {
            get
            {
                return _selectedCertificate;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedCertificate, value);
            }
        }

        public bool CanAddCertificateBinding
        {
            get
            {
                return _canAddCertificateBinding.Value;
            }
        }

        public bool IsLoading
        {
            get
            {
                return _isLoading.Value;
            }
        }

        public Uri SecureAddress
        {
            get
            {
                return _secureAddress.Value;
            }
        }
        #endregion Properties
        #region Commands

        private readonly ReactiveCommand<Unit, CertificateBinding> _getCertificateBindingCommand;
        private readonly ReactiveCommand<Unit, IGenericResponse> _removeCertificateBindingCommand;
        private readonly ReactiveCommand<Unit, System.Security.Cryptography.X509Certificates.X509Certificate2Collection> _getAvailableCertificatesCommand;
        private readonly ReactiveCommand<Unit, Unit> _addCertificateBindingCommand;

        public ReactiveCommand<Unit, CertificateBinding> GetCertificateBindingCommand
        {
            get
            {
                return _getCertificateBindingCommand;
            }
        }

        public ReactiveCommand<Unit, IGenericResponse> RemoveCertificateBindingCommand
        {
            get
            {
                return _removeCertificateBindingCommand;
            }
        }

        public ReactiveCommand<Unit, System.Security.Cryptography.X509Certificates.X509Certificate2Collection> GetAvailableCertificatesCommand
        {
            get
            {
                return _getAvailableCertificatesCommand;
            }
        }

        public ReactiveCommand<Unit, Unit> AddCertificateBindingCommand
        {
            get
            {
                return _addCertificateBindingCommand;
            }
        }

        /// <summary>
        /// Passed as the application id in every binding this view model adds.
        /// </summary>
        Guid ApplicationId = Guid.Parse("F8181093-640A-4B67-8DFC-129202675D42");

        #endregion Commands

        private IServiceControllerProvider _serviceControllerProvider;

        // The next constructor parameter will not resolve under normal circumstances.
        // It exists for unit testing.
        public IdentityServerConfigurationViewModel(IScreen hostScreen, IServiceControllerProvider serviceControllerProvider = null)
        {
            HostScreen = hostScreen;
            // An injected provider takes precedence; otherwise it is resolved from Splat's
            // locator.
            _serviceControllerProvider = serviceControllerProvider ?? Splat.Locator.Current.GetService<IServiceControllerProvider>();
            Title = "Identity Server Config";

            // WhenAnyValue watches the chain through the private provider field, so the value
            // updates when the provider raises change notifications for this property.
            _identityAuthorityUrl = this.WhenAnyValue(x => x._serviceControllerProvider.ConfiguredIdentityAuthorityUrl)
                    .ToProperty(this, x => x.IdentityAuthorityUrl, string.Empty);

            _identityClientSecret = this.WhenAnyValue(x => x._serviceControllerProvider.ConfiguredIdentityClientSecret)
                    .ToProperty(this, x => x.IdentityClientSecret, string.Empty);

            // TryCreate leaves uriResult null on failure, so a relative string such as "/connect"
            // or an empty string gives a null SecureAddress and not an exception.
            _secureAddress = this.WhenAnyValue(x => x.IdentityAuthorityUrl, (url) =>
            {
                Uri uriResult;
                Uri.TryCreate(url, UriKind.Absolute, out uriResult);
                return uriResult;
            })
            .Throttle(TimeSpan.FromSeconds(0.5), RxApp.MainThreadScheduler)
            .ToProperty(this, x => x.SecureAddress, false);

            _getCertificateBindingCommand = ReactiveCommand.CreateFromTask(GetCertificateBindingAsync);
            // WhenAnyValue emits the current value when subscribed and then every change, so the
            // binding lookup also runs once at startup, even when the address is null.
            this.WhenAnyValue(vm => vm.SecureAddress)
                .Select(_ => Unit.Default)
                .InvokeCommand(this, vm => vm.GetCertificateBindingCommand);
            GetCertificateBindingCommand.Subscribe(result =>
            {
                CertificateBinding = result;
            });
            // Subscribing to ThrownExceptions keeps the command usable after a failure; the error
            // is shown to the user and then logged.
            GetCertificateBindingCommand.ThrownExceptions.Subscribe(ex =>
            {
                MessageBox.Show(ex.Message, "Error getting certificate binding");
                this.Log().ErrorException("Error getting certificate binding", ex);
            });

            // Adding a binding needs both a selected certificate and a valid address, because
            // AddCertificateBindingAsync reads SelectedCertificate.Thumbprint and SecureAddress.
            var canAddCertBinding = this.WhenAnyValue(
                x => x.SelectedCertificate,
                x => x.SecureAddress,
                (cert, address) => cert != null && address != null);

            // The refresh runs only after the add has finished, so the lookup sees the new
            // binding; an exception from either step ends up in ThrownExceptions.
            _addCertificateBindingCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                this.Log().Debug("Adding Identity Server Certificate Binding");
                await AddCertificateBindingAsync();
                await GetCertificateBindingCommand.Execute();
            }, canAddCertBinding);
            AddCertificateBindingCommand.ThrownExceptions.Subscribe(ex =>
            {
                MessageBox.Show(ex.Message, "Error adding certificate binding");
                this.Log().ErrorException("Error adding certificate binding", ex);
            });

            // The delete call blocks, so it runs on a worker thread; this command has no
            // can-execute condition.
            _removeCertificateBindingCommand = ReactiveCommand.CreateFromTask(() =>
            {
                return Task.Run(() =>
                {
                    return RemoveCertificateBinding();
                });
            });
            // A non-normal exit is a reported failure, not an exception: its Response text is
            // shown and the binding is left as it was.
            RemoveCertificateBindingCommand.Subscribe(response =>
            {
                if (response.IsNormalExit)
                {
                    // refresh certificate binding
                    Observable.Return(Unit.Default).InvokeCommand(GetCertificateBindingCommand);
                }
                else
                {
                    MessageBox.Show(response.Response, "Error removing certificate");
                }
            });
            RemoveCertificateBindingCommand.ThrownExceptions.Subscribe(ex =>
            {
                MessageBox.Show(ex.Message, "Error removing certificate binding");
                this.Log().ErrorException("Error removing certificate binding", ex);
            });

            // This lookup is triggered by the same SecureAddress changes as the binding lookup,
            // but the two commands run independently.
            _getAvailableCertificatesCommand = ReactiveCommand.CreateFromTask(GetCertificatesAsync);
            this.WhenAnyValue(vm => vm.SecureAddress)
                .Select(_ => Unit.Default)
                .InvokeCommand(this, vm => vm.GetAvailableCertificatesCommand);
            GetAvailableCertificatesCommand.Subscribe(result =>
            {
                AvailableCertificates = result;
            });

            // This is created after GetCertificateBindingCommand exists because it reads that
            // command's IsExecuting stream; the certificate list lookup does not affect it.
            _isLoading = GetCertificateBindingCommand.IsExecuting
                .ToProperty(this, x => x.IsLoading);

            // True only when no binding exists and no lookup is running. This is separate from
            // canAddCertBinding, which gates the command itself.
            _canAddCertificateBinding = this.WhenAnyValue(x => x.CertificateBinding, x => x.IsLoading, (cert, loading) => cert == null && loading == false)
                    .ToProperty(this, x => x.CanAddCertificateBinding);
        }

        #region Command Implementation
        /// <summary>
        /// Returns null without a system call when there is no valid address.
        /// </summary>
        async Task<CertificateBinding> GetCertificateBindingAsync()
        {
            if (SecureAddress == null)
            {
                return null;
            }

            return await Task.Run(() =>
            {
                GetCertificateBindingResponse response = NetworkConfiguration.GetCertificateBinding(SecureAddress);
                // A port with no binding gives null, which also makes CanAddCertificateBinding
                // true.
                if (!response.PortHasBinding)
                {
                    return null;
                }
                else
                {
                    // The binding reports only a certificate hash, so the certificate is loaded
                    // from the store by thumbprint.
                    System.Security.Cryptography.X509Certificates.X509Certificate2 cert = CertificateStoreHelper.LoadCertificateByThumbprint(response.CertificateHash);
                    return new CertificateBinding(SecureAddress, cert);
                }
            }
            );
        }

        IGenericResponse RemoveCertificateBinding()
        {
            // Deletes by the address stored in the current binding, not by SecureAddress, which
            // may have changed since the lookup.
            return NetworkConfiguration.DeleteCertificateBinding(CertificateBinding.Address);
        }

        async Task AddCertificateBindingAsync()
        {
            await Task.Run(() =>
            {
                // Reads SecureAddress and SelectedCertificate at run time on the worker thread.
                NetworkConfiguration.AddCertificateBinding(SecureAddress, ApplicationId, SelectedCertificate.Thumbprint);
            });
        }

        async Task<System.Security.Cryptography.X509Certificates.X509Certificate2Collection> GetCertificatesAsync()
        {
            // An invalid or empty address gives a null certificate list.
            if (SecureAddress == null || string.IsNullOrEmpty(SecureAddress.OriginalString))
            {
                return null;
            }
            return await Task.Run(() =>
            {
                // Certificates are matched by the address's host name only, so the port and path
                // play no part.
                return CertificateStoreHelper.FindCertificatesBySubjectName(SecureAddress.Host, false, true);
            }
            );
        }
        #endregion Command Implementation

        #region Implement IRoutableViewModel

        public IScreen HostScreen { get; private set; }

        public string UrlPathSegment
        {
            get
            {
                // The fixed segment ReactiveUI routing uses to identify this view model.
                return "IdentityServerConfigurationViewModel";
            }
        }
        #endregion Implement IRoutableViewModel
    }
}
