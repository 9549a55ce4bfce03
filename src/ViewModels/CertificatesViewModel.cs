/*
 * Backs a tab that manages a self-signed root certificate and the server certificates issued from
 * it. All work is set up in the constructor as reactive commands: each one runs the
 * certificate-store call on a worker task, writes the result into the shared state (the root
 * certificate or the server certificate collection), and sends any failure to a message box and
 * the log. Creating a server certificate depends on both the loaded root certificate and the
 * configured host name. Deleting either kind of certificate re-runs the matching fetch command, so
 * the displayed state is reloaded from the store rather than edited by hand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using NLog;
using Sytaro.Certificates;
using Sytaro.Core.UI;
using Sytaro.ConfigurationManager.Providers;
using ReactiveUI;
using Splat;
using ILogger = Splat.ILogger;
using LogLevel = Splat.LogLevel;

namespace Sytaro.ConfigurationManager.ViewModels
{
    public class CertificatesViewModel : TabReactiveObject, IRoutableViewModel, IActivatableViewModel
    {
        /// <summary>
        /// When no provider is passed, one is taken from the Splat locator. No command is executed
        /// here, so the root certificate and the server list stay empty until something executes
        /// the two fetch commands.
        /// </summary>
        public CertificatesViewModel(IScreen hostScreen, IServiceControllerProvider serviceControllerProvider = null)
        {
            HostScreen = hostScreen;
            _serviceControllerProvider = serviceControllerProvider ?? Locator.Current.GetService<IServiceControllerProvider>();

            Title = "Self-Signed Certificates";

            this.WhenActivated(d =>
            {
                Disposable.Create(() => Console.WriteLine("CertificatesViewModel Activated"))
                    .DisposeWith(d);
            });

            // Host follows the provider's configured host name and reads as an empty string until
            // the first value arrives.
            this.WhenAnyValue(x => x._serviceControllerProvider.ConfiguredHostName)
                .ToProperty(this, x => x.Host, out _host, string.Empty, scheduler: null);

            _confirmDeleteSytaroRootCertificate = new Interaction<string, bool>();

            // Task.Run keeps the store lookup off the calling thread, and the command itself
            // reports when it is busy.
            _getSytaroRootCertificateCommand =
                ReactiveCommand.CreateFromTask(async () => await Task.Run(() => CertificateManager.GetSytaroRootCertificate(false, false)));

            GetSytaroRootCertificateCommand.Subscribe(
                result => { SytaroRootCertificate = result; });

            // Subscribing to ThrownExceptions on every command keeps ReactiveUI from passing
            // failures to its default handler, which rethrows them; here they become a message box
            // plus a log entry.
            GetSytaroRootCertificateCommand.ThrownExceptions.Subscribe(ex =>
            {
                MessageBox.Show(ex.Message, "Error getting root certificate");
                this.Log().ErrorException("Error getting root certificate", ex);
            });

            _createSytaroRootCertificateCommand =
                ReactiveCommand.CreateFromTask(async () => await Task.Run(() => CertificateManager.CreateRootCertificate()));

            CreateSytaroRootCertificateCommand.Subscribe(
                result => { SytaroRootCertificate = result; });

            CreateSytaroRootCertificateCommand.ThrownExceptions.Subscribe(ex =>
            {
                MessageBox.Show(ex.Message, "Error creating root certificate");
                this.Log().ErrorException("Error creating root certificate", ex);
                // The message box shows only the outer message, so any inner exception is logged
                // as well.
                if (ex.InnerException != null)
                {
                    this.Log().ErrorException(" -- InnerException:", ex.InnerException);
                }
            });

            _deleteSytaroRootCertificateCommand =
                ReactiveCommand.CreateFromTask(DeleteSytaroRootCertificate);

            // This also catches the error raised when the view has registered no handler for the
            // delete confirmation.
            DeleteSytaroRootCertificateCommand.ThrownExceptions.Subscribe(ex =>
            {
                MessageBox.Show(ex.Message, "Error deleting certificate");
                this.Log().ErrorException("Error deleting certificate", ex);
            });

            // The save dialog needs the calling (UI) thread, so the export runs on it.
            _exportSytaroRootCertificateCommand = ReactiveCommand.Create(ExportSytaroRootCertificate);

            ExportSytaroRootCertificateCommand.ThrownExceptions.Subscribe(ex =>
            {
                MessageBox.Show(ex.Message, "Error exporting root certificate");
                this.Log().ErrorException("Error exporting root certificate", ex);
            });

            // The result is the can-execute signal for creating server certificates. For example,
            // with a root certificate loaded but a host of "  ", it yields false and the command
            // stays disabled.
            var sytaroRootCertificateHost = this.WhenAnyValue(vm => vm.SytaroRootCertificate, vm => vm.Host,
                (signingCert, host) => signingCert != null && !string.IsNullOrWhiteSpace(host));

            _createServerCertificateCommand =
                ReactiveCommand.CreateFromTask(async () => await Task.Run(() => CertificateManager.CreateServerCertificate(Host, SytaroRootCertificate)), sytaroRootCertificateHost);

            // Inserting at index 0 puts the newest certificate first. Command results arrive on
            // ReactiveUI's main-thread scheduler by default, so the bound collection is changed on
            // the UI thread.
            CreateServerCertificateCommand.Subscribe(
                result => { ServerCertificates.Insert(0, result); });

            CreateServerCertificateCommand.ThrownExceptions.Subscribe(ex =>
            {
                MessageBox.Show(ex.Message, "Error creating certificate");
                this.Log().ErrorException("Error creating certificate", ex);
            });

            _getServerCertificatesCommand = ReactiveCommand.CreateFromTask(
                async () => await Task.Run(() => CertificateManager.GetServerCertificates().Cast<X509Certificate2>()));

            // The list is replaced wholesale, so an empty result leaves it empty and a repeated
            // fetch does not duplicate entries.
            GetServerCertificatesCommand.Subscribe(result =>
            {
                ServerCertificates.Clear();
                foreach (var cert in result)
                {
                    ServerCertificates.Add(cert);
                }
            });

            GetServerCertificatesCommand.ThrownExceptions.Subscribe(ex =>
            {
                MessageBox.Show(ex.Message, "Error getting server certificates");
                this.Log().ErrorException("Error getting server certificates", ex);
            });

            // The certificate to remove is the command parameter.
            _deleteServerCertificateCommand =
                ReactiveCommand.CreateFromTask(async (X509Certificate2 cert) => await DeleteCertificate(cert));

            DeleteServerCertificateCommand.ThrownExceptions.Subscribe(ex =>
            {
                MessageBox.Show(ex.Message, "Error deleting certificate");
                this.Log().ErrorException("Error deleting certificate", ex);
            });

        }

        public IScreen HostScreen { get; private set; }
        /// <summary>
        /// Fixed routing segment that the router uses to identify this view model.
        /// </summary>
        public string UrlPathSegment
        {
            get
            {
                return "CertificatesViewModel";
            }
        }

        public X509Certificate2 SytaroRootCertificate
        {
            get => _sytaroRootCertificate;
            set => this.RaiseAndSetIfChanged(ref _sytaroRootCertificate, value);
        }

        public string Host => _host.Value;

        public bool HasHostCertificate => _hasHostCertificate.Value;


        public ObservableCollection<X509Certificate2> ServerCertificates => _serverCertificates;

        public ViewModelActivator Activator => _viewModelActivator;

        public ReactiveCommand<Unit, X509Certificate2> GetSytaroRootCertificateCommand => _getSytaroRootCertificateCommand;

        public ReactiveCommand<Unit, X509Certificate2> CreateSytaroRootCertificateCommand => _createSytaroRootCertificateCommand;

        public ReactiveCommand<Unit, Unit> DeleteSytaroRootCertificateCommand => _deleteSytaroRootCertificateCommand;

        public ReactiveCommand<Unit, Unit> ExportSytaroRootCertificateCommand => _exportSytaroRootCertificateCommand;

        public ReactiveCommand<Unit, X509Certificate2> CreateServerCertificateCommand => _createServerCertificateCommand;

        public ReactiveCommand<Unit, IEnumerable<X509Certificate2>> GetServerCertificatesCommand => _getServerCertificatesCommand;

        public ReactiveCommand<X509Certificate2, Unit> DeleteServerCertificateCommand => _deleteServerCertificateCommand;

        public Interaction<string, bool> ConfirmDeleteSytaroRootCertificate => _confirmDeleteSytaroRootCertificate;

        /// <summary>
        /// The same instance is mutated in place and never replaced, so views bound to
        /// ServerCertificates see every change.
        /// </summary>
        private readonly ObservableCollection<X509Certificate2> _serverCertificates = new ObservableCollection<X509Certificate2>();
        private readonly ViewModelActivator _viewModelActivator = new ViewModelActivator();

        X509Certificate2 _sytaroRootCertificate;
        ObservableAsPropertyHelper<string> _host;
        ObservableAsPropertyHelper<bool> _hasHostCertificate;

        private readonly ReactiveCommand<Unit, X509Certificate2> _getSytaroRootCertificateCommand;
        private readonly ReactiveCommand<Unit, X509Certificate2> _createSytaroRootCertificateCommand;
        private readonly ReactiveCommand<Unit, Unit> _deleteSytaroRootCertificateCommand;
        private readonly ReactiveCommand<Unit, Unit> _exportSytaroRootCertificateCommand;
        private readonly ReactiveCommand<Unit, X509Certificate2> _createServerCertificateCommand;
        private readonly ReactiveCommand<Unit, IEnumerable<X509Certificate2>> _getServerCertificatesCommand;
        private readonly ReactiveCommand<X509Certificate2, Unit> _deleteServerCertificateCommand;

        private readonly Interaction<string, bool> _confirmDeleteSytaroRootCertificate;

        private IServiceControllerProvider _serviceControllerProvider;

        private void ExportSytaroRootCertificate()
        {
            // With no root certificate loaded the command silently does nothing; it has no
            // can-execute condition.
            if (SytaroRootCertificate == null)
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                FileName = "SytaroRootCertificate",
                DefaultExt = "crt",
                Filter = "Certificate (*.crt)|*.crt",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };

            // ShowDialog returns a nullable bool, and both null and false count as cancelled, so
            // nothing is written.
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                // X509ContentType.Cert writes only the DER-encoded public certificate, never the
                // private key.
                File.WriteAllBytes(dialog.FileName, SytaroRootCertificate.Export(X509ContentType.Cert));
            }
        }

        /// <summary>
        /// The view must register a handler on ConfirmDeleteSytaroRootCertificate. The name it
        /// receives is the text to show, and a false answer skips the deletion entirely.
        /// </summary>
        private async Task DeleteSytaroRootCertificate()
        {
            if (await ConfirmDeleteSytaroRootCertificate.Handle("Sytaro Root Certificate"))
            {
                // The store removal runs on a worker task; the true flag differs from the false
                // passed for server certificates.
                await Task.Run(() => { CertificateStoreHelper.RemoveCertificate(SytaroRootCertificate, true); });
                // Re-running the fetch sets SytaroRootCertificate from the store again, so the
                // property reflects what is left after the removal.
                await GetSytaroRootCertificateCommand.Execute();
            }
        }

        private async Task DeleteCertificate(X509Certificate2 cert)
        {
                // After the removal the whole list is fetched again rather than the single item
                // being dropped, so the collection matches the store.
                await Task.Run(() => { CertificateStoreHelper.RemoveCertificate(cert, false); });
                await GetServerCertificatesCommand.Execute();
        }
    }
}
