/*
 * A WPF panel for editing the Web API settings: an on/off switch, a grid of clients with each
 * client's id and secrets, and a certificate binding with a picker for choosing a certificate. On
 * activation, the constructor ties the view model's properties and commands to the controls, and
 * every binding is released when the view deactivates. Activation also runs the commands that load
 * the current binding, the certificates on offer and the enabled state. The click handlers work
 * without the view model, except for the documentation link, which reads its address from it.
 */
using MahApps.Metro.Controls;
using Newtonsoft.Json;
using Sytaro.ConfigurationManager.ViewModels;
using ReactiveUI;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel.Design;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using static ReactiveUI.ViewForMixins;
using static System.Reactive.Disposables.DisposableMixins;

namespace Sytaro.ConfigurationManager.Views
{
    public partial class WebAPIConfigurationView : UserControl, IViewFor<WebAPIConfigurationViewModel>
    {
        public WebAPIConfigurationView()
        {
            this.InitializeComponent();
            // Only this handler is attached in code.
            btnOpenInExplorer.Click += btnOpenInExplorer_Click;
            this.WhenActivated(disposables =>
            {
                // Copying the view model into DataContext lets any bindings declared in markup
                // resolve against it as well.
                this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
                // This is a two-way binding, so edits in the text box write back to the ClientId
                // of the selected client.
                this.Bind(ViewModel, vm => vm.SelectedClient.ClientId, v => v.txtClientId.Text).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.SelectedClient.ClientSecrets, v => v.listClientSecrets.ItemsSource).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.WebAPIEnabled, v => v.toggleWebAPIEnable.IsOn).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ClientList, v => v.gridClients.ItemsSource).DisposeWith(disposables);
                // This is a two-way binding, so picking a row sets SelectedClient, which in turn
                // refreshes the client id and secrets bindings above.
                this.Bind(ViewModel, vm => vm.SelectedClient, v => v.gridClients.SelectedItem).DisposeWith(disposables);
                // Boolean to Visibility uses ReactiveUI's default conversion: true gives Visible
                // and false gives Collapsed.
                this.OneWayBind(ViewModel, vm => vm.ShowClientInfo, v => v.gridClients.Visibility).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ShowClientInfo, v => v.lblClientDetails.Visibility).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ShowClientInfo, v => v.pnlConfigPath.Visibility).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ShowClientDetails, v => v.lblClientConfigurationTitle.Visibility).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ShowClientDetails, v => v.lblClientConfigurationTitle.Visibility).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ShowClientDetails, v => v.lblSecrets.Visibility).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ShowClientDetails, v => v.lblClientId.Visibility).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ShowClientDetails, v => v.txtClientId.Visibility).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ShowClientDetails, v => v.listClientSecrets.Visibility).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.RemoveCertificateBindingCommand, v => v.btnRemoveCertificateBinding).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.AddCertificateBindingCommand, v => v.btnAddCertificateBinding).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.WebAPIAddress.Authority, v => v.lblSecureAddress.Content).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.CertificateBinding.Address.Authority, v => v.lblBindingAddress.Content).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.CertificateBinding.Certificate, v => v.viewCertificate.Certificate).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.SwaggerUrl, v => v.runSwaggerUrl.Text).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.IsLoading, v => v.lblLoading.Visibility).DisposeWith(disposables);
                // The certificate panel shows only when a binding exists; a null
                // CertificateBinding collapses it.
                this.OneWayBind(ViewModel, vm => vm.CertificateBinding, v => v.pnlCertificate.Visibility, x => x != null ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.CanAddCertificateBinding, v => v.pnlCertificateAdd.Visibility).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.SelectedCertificate, v => v.cbCertificates.SelectedItem).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.AvailableCertificates, v => v.cbCertificates.ItemsSource).DisposeWith(disposables);

                // This binding and the next give opposite results from the same test, so exactly
                // one shows. For example, a list with Count 0 collapses the selector and shows the
                // no-certificates label, and so does a null list.
                this.OneWayBind(ViewModel, vm => vm.AvailableCertificates, v => v.pnlCertificateSelection.Visibility, x =>
                    x != null && x.Count > 0 ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposables);

                this.OneWayBind(ViewModel, vm => vm.AvailableCertificates, v => v.lblNoCertificates.Visibility, x =>
                    x != null && x.Count > 0 ? Visibility.Collapsed : Visibility.Visible).DisposeWith(disposables);

                // WhenAnyValue emits the command's current value at once, so this runs the command
                // on each activation and again whenever the property is replaced. InvokeCommand
                // skips the run while the command cannot execute.
                this.WhenAnyValue(x => x.ViewModel.GetCertificateBindingCommand).Select(x => Unit.Default).InvokeCommand(ViewModel.GetCertificateBindingCommand).DisposeWith(disposables);
                this.WhenAnyValue(x => x.ViewModel.GetAvailableCertificatesCommand).Select(x => Unit.Default).InvokeCommand(ViewModel.GetAvailableCertificatesCommand).DisposeWith(disposables);
                this.WhenAnyValue(x => x.ViewModel.WebAPIEnabledCheck).Select(x => Unit.Default).InvokeCommand(ViewModel.WebAPIEnabledCheck).DisposeWith(disposables);

            });

        }
        private void btnOpenInExplorer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string clientsFilePath = "C:\\ProgramData\\Sytaro\\QuaviViaServer\\Config\\WebAPIClients.json";
                string fileManager = "explorer.exe";

                // The /select switch makes Explorer open the containing folder with the file
                // highlighted, rather than opening the file itself.
                string arguments = string.Format("/e, /select, \"{0}", clientsFilePath);

                Process.Start(fileManager, arguments);
            }
            catch (Exception ex)
            {
                // Failures are reported in a message box instead of escaping the click handler.
                MessageBox.Show(ex.Message, "Error opening file explorer");
            }
        }

        private void btnCopySecret_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A sender that is not a Button, or a null CommandParameter, throws here. The
                // empty catch below then absorbs the error, and the clipboard is left unchanged.
                var button = (Button)sender;
                var secret = button.CommandParameter.ToString();
                Clipboard.SetText(secret);
            }
            catch (Exception ex)
            {

            }
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            try {
                // With no view model the address is null, and the check below skips the launch.
                var address = ViewModel?.SwaggerUrl;

                if (!string.IsNullOrEmpty(address)) {
                    // UseShellExecute hands the URL to the shell, which opens it in the default
                    // browser instead of trying to run it as a program.
                    Process.Start(new ProcessStartInfo() { FileName = address, UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error opening documentation link");
            }
        }

        #region

        /// <summary>
        /// A dependency property stores the value, so WPF bindings and WhenAnyValue can observe
        /// when the host assigns it.
        /// </summary>
        public WebAPIConfigurationViewModel ViewModel
        {
            get => (WebAPIConfigurationViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// The default is null until a view model is assigned, and activation code that reaches
        /// into ViewModel depends on one being set by then.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
          name: nameof(ViewModel),
          propertyType: typeof(WebAPIConfigurationViewModel),
          ownerType: typeof(WebAPIConfigurationView),
          typeMetadata: new PropertyMetadata(defaultValue: null));

        /// <summary>
        /// This bridges the untyped IViewFor member that ReactiveUI uses. Assigning an object of
        /// another type throws InvalidCastException.
        /// </summary>
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (WebAPIConfigurationViewModel)value; }

        #endregion

    }
}
