/*
 * Shows an identity authority address and the certificate bound to a secure address, and lets the
 * user pick a certificate to add a binding or remove the current one. All wiring happens in the
 * activation block: labels and panels follow the view model one way, the certificate combo box
 * binds both ways, and the two commands attach to buttons. Activation also loads the current
 * binding and the available certificates, and every binding is disposed on deactivation.
 */
using Sytaro.ConfigurationManager.ViewModels;
using ReactiveUI;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Sytaro.ConfigurationManager.Views
{
    public partial class IdentityServerConfigurationView : UserControl, IViewFor<IdentityServerConfigurationViewModel>
    {
        /// <summary>
        /// Registered as a dependency property so WPF can assign the view model through XAML or
        /// bindings; it starts as null.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(IdentityServerConfigurationViewModel), typeof(IdentityServerConfigurationView), new PropertyMetadata(null));

        public IdentityServerConfigurationViewModel ViewModel
        {
            get { return (IdentityServerConfigurationViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        /// <summary>
        /// Non-generic access used by ReactiveUI; a value of another type fails the cast and
        /// throws.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (IdentityServerConfigurationViewModel)value;
        }

        public IdentityServerConfigurationView()
        {
            InitializeComponent();
            this.WhenActivated(disposables =>
            {
                // Mirrors the view model into DataContext so plain XAML bindings resolve against
                // it as well.
                this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.IdentityAuthorityUrl, v => v.txtIdentityAuthorityUrl.Text).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.RemoveCertificateBindingCommand, v => v.btnRemoveCertificateBinding).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.AddCertificateBindingCommand, v => v.btnAddCertificateBinding).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.SecureAddress.Authority, v => v.lblSecureAddress.Content).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.CertificateBinding.Address.Authority, v => v.lblBindingAddress.Content).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.CertificateBinding.Certificate, v => v.viewCertificate.Certificate).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.IsLoading, v => v.lblLoading.Visibility).DisposeWith(disposables);

                // Hides the certificate details panel while no binding exists.
                this.OneWayBind(ViewModel, vm => vm.CertificateBinding, v => v.pnlCertificate.Visibility, x => x != null ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.CanAddCertificateBinding, v => v.pnlCertificateAdd.Visibility).DisposeWith(disposables);

                // Two-way, so choosing an item in the combo box updates SelectedCertificate.
                this.Bind(ViewModel, vm => vm.SelectedCertificate, v => v.cbCertificates.SelectedItem).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.AvailableCertificates, v => v.cbCertificates.ItemsSource).DisposeWith(disposables);
                // This binding and the next are complementary: a null or empty list (Count 0)
                // collapses the selection panel and shows the no-certificates label, while Count 2
                // does the reverse.
                this.OneWayBind(ViewModel, vm => vm.AvailableCertificates, v => v.pnlCertificateSelection.Visibility, x => x != null && x.Count > 0 ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.AvailableCertificates, v => v.lblNoCertificates.Visibility, x => x != null && x.Count > 0 ? Visibility.Collapsed : Visibility.Visible).DisposeWith(disposables);

                // WhenAnyValue emits the current command at once, so each load command runs on
                // every activation, with the emitted value mapped to Unit as the command argument.
                this.WhenAnyValue(x => x.ViewModel.GetCertificateBindingCommand).Select(x => Unit.Default).InvokeCommand(ViewModel.GetCertificateBindingCommand).DisposeWith(disposables);
                this.WhenAnyValue(x => x.ViewModel.GetAvailableCertificatesCommand).Select(x => Unit.Default).InvokeCommand(ViewModel.GetAvailableCertificatesCommand).DisposeWith(disposables);

            });
        }
    }
}
