/*
 * Shows and edits an application's service hosting settings: the host, the plain and SSL ports,
 * the certificate bound to the secure address, and URL reservations for both ports. All wiring
 * happens in the constructor's activation block, which creates ReactiveUI bindings from view-model
 * properties and commands to named controls and disposes them when the view deactivates. The view
 * model lives in a dependency property and is also copied into DataContext, so XAML bindings see
 * the same object. On activation the view fires the commands that load the current certificate
 * binding and the list of certificates to choose from.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Sytaro.ConfigurationManager.ViewModels;
using ReactiveUI;

namespace Sytaro.ConfigurationManager.Views {
    /// <summary>
    /// Interaction logic for ApplicationServicesConfigurationView.xaml
    /// </summary>
    public partial class ApplicationServicesConfigurationView : UserControl, IViewFor<ApplicationServicesConfigurationViewModel> {
        /// <summary>
        /// A dependency property lets WPF set the view model from XAML or bindings, while
        /// WhenAnyValue in the constructor observes its changes.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(ApplicationServicesConfigurationViewModel), typeof(ApplicationServicesConfigurationView));
        #region Property IViewFor.ViewModel
        /// <summary>
        /// Gets or sets the ViewModel.
        /// </summary>
        public ApplicationServicesConfigurationViewModel ViewModel {
            get => (ApplicationServicesConfigurationViewModel)GetValue(ViewModelProperty);

            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Gets or sets the view model.
        /// </summary>
        object IViewFor.ViewModel {
            get => ViewModel;

            // The cast throws InvalidCastException if an object of another type is assigned
            // through the interface; null passes through unchanged.
            set => ViewModel = (ApplicationServicesConfigurationViewModel)value;
        }
        #endregion
        public ApplicationServicesConfigurationView ( ) {
            // This must run before WhenActivated so the named controls such as txtPort exist when
            // the bindings refer to them.
            this.InitializeComponent ( );
            // The block runs each time the control activates, and every subscription added to
            // disposables is released on deactivation so bindings don't outlive the view.
            this.WhenActivated ( disposables => {
                // Bind the view model to the control
                this.WhenAnyValue ( x => x.ViewModel )
                    .BindTo ( this, x => x.DataContext )
                    .DisposeWith ( disposables );
                // Bind the form fields to the view model
                this.OneWayBind ( ViewModel, vm => vm.Port, v => v.txtPort.Text )
                    .DisposeWith ( disposables );
                // These text boxes are bound one way, so anything typed into them is not written
                // back to the view model.
                this.OneWayBind ( ViewModel, vm => vm.Host, v => v.txtHost.Text )
                    .DisposeWith ( disposables );
                this.OneWayBind ( ViewModel, vm => vm.SSLPort, v => v.txtSSLPort.Text )
                    .DisposeWith ( disposables );
                //Bind the commands to the buttons
                this.BindCommand ( ViewModel, vm => vm.RemoveCertificateBindingCommand, v => v.btnRemoveCertificateBinding )
                    .DisposeWith ( disposables );
                this.BindCommand ( ViewModel, vm => vm.AddCertificateBindingCommand, v => v.btnAddCertificateBinding )
                    .DisposeWith ( disposables );
                this.OneWayBind ( ViewModel, vm => vm.SecureAddress.Authority, v => v.lblSecureAddress.Content )
                    .DisposeWith ( disposables );
                this.OneWayBind ( ViewModel, vm => vm.CertificateBinding.Address.Authority, v => v.lblBindingAddress.Content )
                    .DisposeWith ( disposables );
                this.OneWayBind ( ViewModel, vm => vm.CertificateBinding.Certificate, v => v.viewCertificate.Certificate )
                    .DisposeWith ( disposables );
                // Boolean properties become Visibility through ReactiveUI's registered converter,
                // with true giving Visible and false hiding the element.
                this.OneWayBind ( ViewModel, vm => vm.IsLoading, v => v.lblLoading.Visibility )
                    .DisposeWith ( disposables );
                this.OneWayBind ( ViewModel, vm => vm.FoundCertificateBinding, v => v.pnlCertificate.Visibility )
                    .DisposeWith ( disposables );
                this.OneWayBind ( ViewModel, vm => vm.CanAddCertificateBinding, v => v.pnlCertificateAdd.Visibility )
                    .DisposeWith ( disposables );
                // This is the only two-way binding: picking an entry in the combo box writes
                // SelectedCertificate back, and a view-model change moves the selection.
                this.Bind ( ViewModel, vm => vm.SelectedCertificate, v => v.cbCertificates.SelectedItem )
                    .DisposeWith ( disposables );
                this.OneWayBind ( ViewModel, vm => vm.AvailableCertificates, v => v.cbCertificates.ItemsSource )
                    .DisposeWith ( disposables );
                // This test and the next are exact opposites, so exactly one element shows: a null
                // or empty list (Count 0) shows lblNoCertificates, while a list of, say, 3
                // certificates shows the selection panel.
                this.OneWayBind ( ViewModel, vm => vm.AvailableCertificates, v => v.pnlCertificateSelection.Visibility, x => x != null && x.Count > 0 ? Visibility.Visible : Visibility.Collapsed )
                    .DisposeWith ( disposables );
                this.OneWayBind ( ViewModel, vm => vm.AvailableCertificates, v => v.lblNoCertificates.Visibility, x => x != null && x.Count > 0 ? Visibility.Collapsed : Visibility.Visible )
                    .DisposeWith ( disposables );
                this.OneWayBind ( ViewModel, vm => vm.Port, v => v.lblPort.Content )
                    .DisposeWith ( disposables );
                this.OneWayBind ( ViewModel, vm => vm.PortUrlReservation, v => v.viewPortUrlReservation.UrlReservation )
                    .DisposeWith ( disposables );
                // A null reservation means none exists, so the pair of panels swaps between the
                // reservation details and the "add" panel, never showing both.
                this.OneWayBind ( ViewModel, vm => vm.PortUrlReservation, v => v.pnlPortUrlReservation.Visibility, x => x != null ? Visibility.Visible : Visibility.Collapsed )
                    .DisposeWith ( disposables );
                this.OneWayBind ( ViewModel, vm => vm.PortUrlReservation, v => v.pnlNoPortUrlReservation.Visibility, x => x == null ? Visibility.Visible : Visibility.Collapsed )
                    .DisposeWith ( disposables );
                this.BindCommand ( ViewModel, vm => vm.AddPortUrlReservationCommand, v => v.btnAddPortUrlReservation )
                    .DisposeWith ( disposables );
                this.BindCommand ( ViewModel, vm => vm.RemovePortUrlReservationCommand, v => v.btnRemovePortUrlReservation )
                    .DisposeWith ( disposables );
                // The SSL port section repeats the plain port layout: a label, the reservation
                // view, opposing visibility tests on null, and add and remove commands.
                this.OneWayBind ( ViewModel, vm => vm.SSLPort, v => v.lblSSLPort.Content )
                    .DisposeWith ( disposables );
                this.OneWayBind ( ViewModel, vm => vm.SSLPortUrlReservation, v => v.viewSSLPortUrlReservation.UrlReservation )
                    .DisposeWith ( disposables );
                this.OneWayBind ( ViewModel, vm => vm.SSLPortUrlReservation, v => v.pnlSSLPortUrlReservation.Visibility, x => x != null ? Visibility.Visible : Visibility.Collapsed )
                    .DisposeWith ( disposables );
                this.OneWayBind ( ViewModel, vm => vm.SSLPortUrlReservation, v => v.pnlNoSSLPortUrlReservation.Visibility, x => x == null ? Visibility.Visible : Visibility.Collapsed )
                    .DisposeWith ( disposables );
                this.BindCommand ( ViewModel, vm => vm.AddSSLPortUrlReservationCommand, v => v.btnAddSSLPortUrlReservation )
                    .DisposeWith ( disposables );
                this.BindCommand ( ViewModel, vm => vm.RemoveSSLPortUrlReservationCommand, v => v.btnRemoveSSLPortUrlReservation )
                    .DisposeWith ( disposables );
                //Invoke the command to get data
                this.WhenAnyValue ( x => x.ViewModel.GetCertificateBindingCommand )
                    .Select ( x => Unit.Default )
                    .InvokeCommand ( ViewModel.GetCertificateBindingCommand )
                    .DisposeWith ( disposables );
                // Each load command runs when its property first yields a value during activation,
                // so data loads as soon as the view appears. The command to invoke is read from
                // ViewModel once when the block runs, so ViewModel must already be set at
                // activation.
                this.WhenAnyValue ( x => x.ViewModel.GetAvailableCertificatesCommand )
                    .Select ( x => Unit.Default )
                    .InvokeCommand ( ViewModel.GetAvailableCertificatesCommand )
                    .DisposeWith ( disposables );
            } );
        }
    }
}
