using Sytaro.ConfigurationManager.ViewModels;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Sytaro.ConfigurationManager.Views
{
    public partial class ActiveDirectoryConfigurationView : UserControl, IViewFor<ActiveDirectoryConfigurationViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(ActiveDirectoryConfigurationViewModel), typeof(ActiveDirectoryConfigurationView), new PropertyMetadata(null));

        public ActiveDirectoryConfigurationViewModel ViewModel
        {
            get { return (ActiveDirectoryConfigurationViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (ActiveDirectoryConfigurationViewModel)value;
        }

        public ActiveDirectoryConfigurationView()
        {
            InitializeComponent();
            this.WhenActivated(disposables =>
            {
                this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.Domain, v => v.txtDomain.Text).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.Username, v => v.txtUsername.Text).DisposeWith(disposables);
                // PasswordBox.Password raises no change notification, so its event carries the value.
                Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(h => pwdPassword.PasswordChanged += h, h => pwdPassword.PasswordChanged -= h)
                    .Select(_ => pwdPassword.Password)
                    .BindTo(ViewModel, vm => vm.Password)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.TimeToRefresh, v => v.numTimeToRefresh.Value).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.DisableBehaveValues, v => v.comboDisableBehavior.ItemsSource).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.DisableBehavior, v => v.comboDisableBehavior.SelectedItem).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.CredBehaveValues, v => v.comboCredentialBehavior.ItemsSource).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.CredentialBehavior, v => v.comboCredentialBehavior.SelectedItem).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.LoadUserQuery, v => v.txtUserQuery.Text).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.LoadOpsQuery, v => v.txtOpsQuery.Text).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.SaveSettings, v => v.btnSaveSettings).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.SyncActiveDirectoryCommand, v => v.btnSyncActiveDirectory).DisposeWith(disposables);
            });
        }
    }
}
