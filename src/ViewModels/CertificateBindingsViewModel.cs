/*
 * Loads this application's registered HTTPS certificate bindings on a background thread. Each
 * binding becomes an address paired with its certificate from the store, and the results are
 * published into a bindable collection. A subscription set up in the constructor replaces the
 * whole collection each time the load command completes. The remove command deletes one binding by
 * address, then runs the load command again and awaits it, so the list shows the result.
 */
using Sytaro.Certificates;
using Sytaro.ConfigurationManager.Models;
using Sytaro.Core.UI;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Splat;

namespace Sytaro.ConfigurationManager.ViewModels
{
    public class CertificateBindingsViewModel : TabReactiveObject, IRoutableViewModel
    {
        private readonly ObservableCollection<CertificateBinding> _certificateBindings = new ObservableCollection<CertificateBinding>();
        private readonly ReactiveCommand<Unit, IEnumerable<CertificateBinding>> _getCertificateBindingsCommand;
        private readonly ReactiveCommand<CertificateBinding, Unit> _removeCertificateBindingCommand;

        /// <summary>
        /// Passed to NetworkConfiguration on every load so that only this application's bindings
        /// are returned.
        /// </summary>
        private Guid ApplicationId = new Guid("f8181093-640a-4b67-8dfc-129202675d42"); // IQ Control Center ID. Used for network configuration settings.
        
        public CertificateBindingsViewModel(IScreen hostScreen)
        {
            HostScreen = hostScreen;
            Title = "Certificate Bindings";
           
            // Task.Run keeps the configuration query and the certificate store lookups off the
            // caller's thread. The command emits one finished list per execution.
            _getCertificateBindingsCommand = ReactiveCommand.CreateFromTask(
                async () => await Task.Run(() =>
                {
                    GetCertificateBindingsResponse response = NetworkConfiguration.GetCertificateBindings(ApplicationId);

                    List<CertificateBinding> list = new List<CertificateBinding>();

                    // A null response or null Bindings gives an empty list, which still clears the
                    // collection in the subscriber.
                    if (response != null && response.Bindings != null)
                    {
                        foreach (CertificateBindingResponse binding in response.Bindings)
                        {
                            var cert = CertificateStoreHelper.LoadCertificateByThumbprint(binding.CertificateHash);
                            Uri uri = null;
                            bool success = Uri.TryCreate(string.Format("https://{0}", binding.HostnamePort), UriKind.Absolute, out uri);
               
                            if (! success)
                            {
                                // This fallback uses the IP and port form and requires an absolute
                                // URI.
                                success = Uri.TryCreate(string.Format("https://{0}", binding.IPPort), UriKind.Absolute, out uri);

                                if (! success)
                                {
                                    this.Log().Error(string.Format("Trouble creating address - https://{0}", binding.IPPort));
                                }
                            }

                            // When both attempts fail, uri stays null and the entry is still
                            // added.
                            list.Add(new CertificateBinding(uri, cert));
                        }
                    }

                    return list.AsEnumerable<CertificateBinding>();
                })
            );
                
            // Clearing before adding means entries from earlier loads never build up as
            // duplicates.
            GetCertificateBindingsCommand.Subscribe((IEnumerable<CertificateBinding> results) =>
            {
                CertificateBindings.Clear();
                foreach (CertificateBinding binding in results)
                {
                    CertificateBindings.Add(binding);
                }
            });

            // A failed load is logged here and leaves the list as it was.
            GetCertificateBindingsCommand.ThrownExceptions.Subscribe(ex => this.Log().Error(string.Format("Error loading certificate bindings - {0}", ex.Message)));
         
            // A null binding or missing address only logs an error, and the reload below runs
            // either way.
            _removeCertificateBindingCommand = ReactiveCommand.CreateFromTask<CertificateBinding> (async(binding) => {
                await Task.Run(() =>
                {
                    if (binding != null && binding.Address != null)
                        NetworkConfiguration.DeleteCertificateBinding(binding.Address);
                    else
                        this.Log().Error("Error deleting certificate. Address not found."); 
                });
           
                // Awaiting the reload means the remove command finishes only after the refreshed
                // list has been published.
                await GetCertificateBindingsCommand.Execute();

            });

            _removeCertificateBindingCommand.ThrownExceptions.Subscribe(ex => this.Log().Error(string.Format("Error removing certificate binding - {0}", ex.Message)));
           
        }
        
        public ObservableCollection<CertificateBinding> CertificateBindings
        {
            // The view keeps the same collection instance throughout; only its contents change.
            get { return _certificateBindings; }
        }

        public IScreen HostScreen { get; private set; }

        public string UrlPathSegment
        {
            get
            {
                // The route segment that identifies this screen to the host screen's router.
                return "CertificateBindingsViewModel";
            }
        }

        public ReactiveCommand<Unit, IEnumerable<CertificateBinding>> GetCertificateBindingsCommand
        {
            get => _getCertificateBindingsCommand;
        }

        public ReactiveCommand<CertificateBinding, Unit> RemoveCertificateBindingCommand
        {
            get => _removeCertificateBindingCommand;
        }
    }
}
