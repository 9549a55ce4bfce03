/*
 * Loads the certificate bindings whenever the control is shown with a view model. On activation it
 * copies the view model into DataContext and runs the view model's load command. Both
 * subscriptions are tied to the activation, so they are released when the view is deactivated.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Sytaro.ConfigurationManager.ViewModels;
using ReactiveUI;

namespace Sytaro.ConfigurationManager.Views
{
  public partial class CertificateBindingsView : UserControl, IViewFor<CertificateBindingsViewModel>
  {
    public CertificateBindingsView()
    {
      InitializeComponent();

      // Execute returns an observable that does nothing until it is subscribed, so the Subscribe
      // is what runs the load. SelectMany runs it again each time the command property yields a
      // command. A failed load is reported through the command's ThrownExceptions, so the error
      // handler here has nothing left to do.
      this.WhenActivated(disposables =>
      {
        // To handle the view model
        this.WhenAnyValue(x => x.ViewModel)
          .BindTo(this, x => x.DataContext)
          .DisposeWith(disposables);

        // To get the model from the view model
        this.WhenAnyValue(x => x.ViewModel.GetCertificateBindingsCommand)
          .SelectMany(x => x.Execute())
          .Subscribe(_ => { }, ex => { })
          .DisposeWith(disposables);
      });
    }

    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(CertificateBindingsViewModel), typeof(CertificateBindingsView), new PropertyMetadata(null));
    public CertificateBindingsViewModel ViewModel
    {
      get => (CertificateBindingsViewModel) GetValue(ViewModelProperty);
      set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// This is the untyped entry point for ReactiveUI. Setting anything other than a
    /// CertificateBindingsViewModel throws InvalidCastException at the cast.
    /// </summary>
    object IViewFor.ViewModel
    {
      get => ViewModel;
      set => ViewModel = (CertificateBindingsViewModel) value;
    }
  }
}
