/*
 * Shows and edits a server's log settings and host name by binding a ReactiveUI view model to
 * named WPF controls. The view model is held in a dependency property. Each time the view is
 * activated, its properties and commands are wired to the controls, and those bindings are
 * released when the view is deactivated.
 */
using MahApps.Metro.Controls;
using Sytaro.ConfigurationManager.ViewModels;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Sytaro.Core.UI.Converters;
using ReactiveUI;

namespace Sytaro.ConfigurationManager.Views
{
    /// <summary>
    /// Server Settings View
    /// </summary>
    public partial class ServerSettingsView : UserControl, IViewFor<ServerSettingsViewModel>
    {
        /// <summary>
        /// View Model Property
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(ServerSettingsViewModel), typeof(ServerSettingsView), new PropertyMetadata(null));

        /// <summary>
        /// ViewModel
        /// </summary>
        public ServerSettingsViewModel ViewModel
        {
            // Held in a WPF dependency property, so XAML can also set it; returns null until one
            // is assigned.
            get { return (ServerSettingsViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        /// <summary>
        /// Object View Model
        /// </summary>
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (ServerSettingsViewModel)value; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ServerSettingsView()
        {
            // Must run before the bindings, which refer to named controls such as lblTitle that
            // XAML creates here.
            InitializeComponent();

            this.WhenActivated(disposables =>
            {
                // Keeps DataContext equal to the current ViewModel, so any XAML bindings resolve
                // against the same object.
                this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.Title, v => v.lblTitle.Content).DisposeWith(disposables);
                // One-way: the path is only displayed here and is changed through
                // ChangeLogPathCommand.
                this.OneWayBind(ViewModel, vm => vm.LogFilePath, v => v.txtLogPath.Text).DisposeWith(disposables);
                // Two-way; the converter maps between the view model's int limit and the numeric
                // control's double Value.
                this.Bind(ViewModel, vm => vm.LogFileLimit, v => v.numMaxLogFiles.Value, new IntToDoubleBindingTypeConverter()).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.ChangeLogPathCommand, v => v.btnChangeLogPath).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.SaveLogSettings, v => v.btnSaveLogSettings).DisposeWith(disposables);
                // Two-way, so a combo selection updates SelectedLogLevel and the reverse; the
                // choices come from LogLevelList.
                this.Bind(ViewModel, vm => vm.SelectedLogLevel, v => v.comboLogLevel.SelectedValue).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.LogLevelList, v => v.comboLogLevel.ItemsSource).DisposeWith(disposables);
                // Two-way, unlike the log path, so typing edits HostName directly.
                this.Bind(ViewModel, vm => vm.HostName, v => v.txtHostNamePath.Text).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.ChangeHostNameCommand, v => v.btnChangeHostname).DisposeWith(disposables);
            });
        }
    }
}
