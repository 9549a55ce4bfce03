/*
 * Shows the installed root certificate with delete and export buttons, or a create button when
 * there is none, plus a host field and a button that creates server certificates. Everything is
 * wired on activation and released on deactivation. The view model feeds DataContext, the bindings
 * and the command buttons. The view answers the view model's delete confirmation with a message
 * box. Both load commands run at once, so the screen fills as soon as it is shown.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using Sytaro.ConfigurationManager.ViewModels;
using ReactiveUI;

namespace Sytaro.ConfigurationManager.Views
{
  public partial class CertificatesView : UserControl, IViewFor<CertificatesViewModel>
  {
    public CertificatesView()
    {
      InitializeComponent();

      this.WhenActivated(disposables =>
      {
        // To handle the view model
        this.WhenAnyValue(x => x.ViewModel)
          .BindTo(this, x => x.DataContext)
          .DisposeWith(disposables);

        // Root certificate
        this.OneWayBind(ViewModel, vm => vm.SytaroRootCertificate, v => v.viewRootCertificate.Certificate).DisposeWith(disposables);
        // This binding and the next read the same property with opposite tests, so exactly one
        // panel is visible. A null certificate collapses pnlRootCertificate and shows
        // pnlNoRootCertificate with its create button.
        this.OneWayBind(ViewModel, vm => vm.SytaroRootCertificate, v => v.pnlRootCertificate.Visibility, x => x != null ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposables);
        this.OneWayBind(ViewModel, vm => vm.SytaroRootCertificate, v => v.pnlNoRootCertificate.Visibility, x => x == null ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposables);

        // Server certificate
        this.OneWayBind(ViewModel, vm => vm.Host, v => v.txtHost.Text).DisposeWith(disposables);

        // Commands
        this.BindCommand(ViewModel, vm => vm.CreateSytaroRootCertificateCommand, v => v.btnCreateRootCertificate).DisposeWith(disposables);
        this.BindCommand(ViewModel, vm => vm.DeleteSytaroRootCertificateCommand, v => v.btnDeleteRootCertificate).DisposeWith(disposables);
        this.BindCommand(ViewModel, vm => vm.ExportSytaroRootCertificateCommand, v => v.btnExportRootCertificate).DisposeWith(disposables);
        this.BindCommand(ViewModel, vm => vm.CreateServerCertificateCommand, v => v.btnCreateServerCertificate).DisposeWith(disposables);

        // Interactions
        this.ViewModel.ConfirmDeleteSytaroRootCertificate.RegisterHandler(interaction =>
        {
          // The message box blocks until the user answers, and interaction.Input is inserted into
          // the question. Only Yes is reported back as true, so the view model receives false for
          // No.
          var result = MessageBox.Show($"Are you sure you want to delete the {interaction.Input}?", "Confirm Delete", MessageBoxButton.YesNo);
          interaction.SetOutput(result == MessageBoxResult.Yes);
        }).DisposeWith(disposables);

        // To get the model from the view model
        this.WhenAnyValue(x => x.ViewModel.GetSytaroRootCertificateCommand)
          .Select(x => Unit.Default)
          .InvokeCommand(ViewModel.GetSytaroRootCertificateCommand).DisposeWith(disposables);

        // As with the root certificate load above, each value of the command property is mapped to
        // Unit and passed to InvokeCommand. InvokeCommand runs the command only while it can
        // execute.
        this.WhenAnyValue(x => x.ViewModel.GetServerCertificatesCommand)
          .Select(x => Unit.Default)
          .InvokeCommand(ViewModel.GetServerCertificatesCommand).DisposeWith(disposables);
      });
    }

    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(CertificatesViewModel), typeof(CertificatesView), new PropertyMetadata(null));
    public CertificatesViewModel ViewModel
    {
      get => (CertificatesViewModel) GetValue(ViewModelProperty);
      set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// ReactiveUI sets the view model through this untyped property. A value of any other type
    /// fails at the cast.
    /// </summary>
    object IViewFor.ViewModel
    {
      get => ViewModel;
      set => ViewModel = (CertificatesViewModel) value;
    }
  }
}
