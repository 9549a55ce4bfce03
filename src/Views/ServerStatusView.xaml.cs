/*
 * Presents the service status screen by wiring each named control in the XAML to a property or
 * command of the view model. All wiring is set up inside WhenActivated, so it exists only while
 * the control is shown, and every binding is released through the shared disposables when the
 * control is deactivated. Labels and text boxes follow the view model one way, and the
 * root-certificate checkbox is bound both ways. Each button invokes its matching command, and the
 * command's CanExecute drives whether the button is enabled.
 */
using System.Reactive.Disposables;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using ReactiveUI;
using Sytaro.ConfigurationManager.ViewModels;

namespace Sytaro.ConfigurationManager.Views
{
    /// <summary>
    /// Interaction logic for ServerStatusView.xaml
    /// </summary>
    public partial class ServerStatusView : UserControl, IViewFor<ServerStatusViewModel>
    {
        public ServerStatusView()
        {
            InitializeComponent();

            // The block runs each time the control is activated. Bindings made here are disposed
            // on deactivation, so a reused view does not keep subscriptions to an earlier view
            // model.
            this.WhenActivated(disposables =>
            {

                // Mirrors the view model into DataContext, so plain XAML bindings resolve against
                // the same object as the typed bindings below. When ViewModel is null, DataContext
                // becomes null too.
                this.WhenAnyValue(x => x.ViewModel)
                    .BindTo(this, x => x.DataContext)
                    .DisposeWith(disposables);

                this.OneWayBind(
                    ViewModel,
                    vm => vm.Title,
                    v => v.lblTitle.Content)
                .DisposeWith(disposables);

                this.OneWayBind(
                    ViewModel,
                    vm => vm.ServerStatus,
                    v => v.txtServerStatus.Content)
                .DisposeWith(disposables);

                this.OneWayBind(
                    ViewModel,
                    vm => vm.ServicePath,
                    v => v.txtServicePath.Text)
                .DisposeWith(disposables);

                this.OneWayBind(
                    ViewModel,
                    vm => vm.ServerVersion,
                    v => v.txtServerVersion.Content)
                .DisposeWith(disposables);

                // The three status icons follow separate flags, each converted from bool to
                // Visibility (true shows the icon, false collapses it). Nothing here ties the
                // flags together, so if two are true at once, both icons appear.
                this.OneWayBind(
                    ViewModel,
                    vm => vm.IsRunning,
                    v => v.iconRunning.Visibility)
                .DisposeWith(disposables);

                this.OneWayBind(
                    ViewModel,
                    vm => vm.IsStopped,
                    v => v.iconStopped.Visibility)
                .DisposeWith(disposables);

                this.OneWayBind(
                    ViewModel,
                    vm => vm.IsInTransition,
                    v => v.iconInTransition.Visibility)
                .DisposeWith(disposables);

                // Two-way binding: ticking the checkbox writes IncludeRootCertificateExport back
                // to the view model, so the choice is held there rather than only in the control.
                this.Bind(
                    ViewModel,
                    vm => vm.IncludeRootCertificateExport,
                    v => v.cbIncludeRootCertificateExport.IsChecked)
                .DisposeWith(disposables);

                // Each BindCommand hooks the button's click to the command. The command's ability
                // to execute enables or disables the button; for example, Start is greyed out
                // while its command reports it cannot run.
                this.BindCommand(
                    ViewModel,
                    vm => vm.StartServiceCommand,
                    v => v.btnStartService)
                .DisposeWith(disposables);

                this.BindCommand(
                    ViewModel,
                    vm => vm.StopServiceCommand,
                    v => v.btnStopService)
                .DisposeWith(disposables);

                this.BindCommand(
                    ViewModel,
                    vm => vm.ExportClientConfigurationCommand,
                    v => v.btnExportClientConfiguration)
                .DisposeWith(disposables);

                this.BindCommand(
                    ViewModel,
                    vm => vm.BackupDatabaseCommand,
                    v => v.btnBackupDatabase)
                .DisposeWith(disposables);

                this.BindCommand(
                    ViewModel,
                    vm => vm.ViewLogsCommand,
                    v => v.btnViewLogs)
                .DisposeWith(disposables);

                this.BindCommand(
                    ViewModel,
                    vm => vm.ExportLogsCommand,
                    v => v.btnExportLogs)
                .DisposeWith(disposables);

                this.BindCommand(
                    ViewModel,
                    vm => vm.BackupConfigCommand,
                    v => v.btnBackupConfig)
                .DisposeWith(disposables);

                // Database server and name go to read-only text boxes, so the user can select and
                // copy them but not edit them.
                this.OneWayBind(
                    ViewModel,
                    vm => vm.DatabaseServer,
                    v => v.txtDatabaseServer.Text)
                    .DisposeWith(disposables);

                this.OneWayBind(
                    ViewModel,
                    vm => vm.DatabaseName,
                    v => v.txtDatabaseName.Text)
                    .DisposeWith(disposables);
            });
        }

        /// <summary>
        /// The ViewModel dependency property.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
           nameof(ViewModel),
            typeof(ServerStatusViewModel),
           typeof(ServerStatusView),
           new PropertyMetadata(null));

        /// <summary>
        /// The ViewModel instance.
        /// </summary>
        public ServerStatusViewModel ViewModel
        {
            // Storing the view model in a dependency property lets WhenAnyValue observe when it is
            // replaced. A new view model then flows into DataContext, and the bindings above
            // follow it.
            get => (ServerStatusViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// ViewModel as per IViewFor interface.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            // Non-generic access used by ReactiveUI. Null passes through the cast, but a value of
            // another type throws InvalidCastException.
            set => ViewModel = (ServerStatusViewModel)value;
        }
    }
}
