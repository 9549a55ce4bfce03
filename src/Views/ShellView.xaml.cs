/*
 * Hosts the main window: it shows routed screens in a RoutedViewHost and keeps a Windows Forms
 * tray icon whose image follows the service status reported by the view model. The constructor
 * assigns the view model, registers subscriptions that run on activation, and then creates the
 * tray icon. Because those subscriptions fire only after activation, the icon already exists when
 * they first set its image. Double-clicking the tray icon restores the main window, and closing
 * the window disposes the icon.
 */
using System;
using System.Reactive.Linq;

using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using ReactiveUI;

using Sytaro.ConfigurationManager.ViewModels;
using System.ServiceProcess;
using System.Reactive.Disposables;

namespace Sytaro.ConfigurationManager.Views
{
    /// <summary>
    /// Interaction logic for ShellView.xaml
    /// </summary>
    public partial class ShellView : MahApps.Metro.Controls.MetroWindow, IViewFor<ShellViewModel>
    {
        /// <summary>
        /// Owned by this window from construction until OnClosing disposes it and clears the
        /// reference.
        /// </summary>
        private System.Windows.Forms.NotifyIcon StatusIcon { get; set; }

        public ShellView(ShellViewModel viewModel)
        {
            Title = Properties.Resources.WindowTitle;

            InitializeComponent();

            // Assigned before WhenActivated registers its bindings, so they find the view model on
            // first activation.
            ViewModel = viewModel;

            this.WhenActivated(disposables =>
            {

                this.WhenAnyValue(x => x.ViewModel)
                    .BindTo(this, x => x.DataContext)
                    .DisposeWith(disposables);

                // Binds the host screen's router to the content host, so navigation through the
                // router changes which view ContentView displays.
                this.Bind(
                    ViewModel,
                    vm => vm.HostScreen.Router,
                    v => v.ContentView.Router)
                .DisposeWith(disposables);

                // Three filtered subscriptions map status to icon. Running gives green and Stopped
                // gives red. Any other value, such as StartPending or StopPending, gives the
                // neutral icon. A null status matches none of them, so the icon keeps its last
                // image.
                this
                    .WhenAnyValue(x => x.ViewModel.CurrentServiceControllerStatus)
                    .Where(x => x.HasValue && x.Value == ServiceControllerStatus.Running)
                    .Subscribe(x =>
                    {
                        this.StatusIcon.Icon = Properties.Resources.StatusTrayIconGreen;
                    })
                    .DisposeWith(disposables);

                this
                    .WhenAnyValue(x => x.ViewModel.CurrentServiceControllerStatus)
                    .Where(x => x.HasValue && x.Value == ServiceControllerStatus.Stopped)
                    .Subscribe(x =>
                    {
                        this.StatusIcon.Icon = Properties.Resources.StatusTrayIconRed;
                    })
                    .DisposeWith(disposables);

                this
                    .WhenAnyValue(x => x.ViewModel.CurrentServiceControllerStatus)
                    .Where(x => x.HasValue && x.Value != ServiceControllerStatus.Stopped && x.Value != ServiceControllerStatus.Running)
                    .Subscribe(x =>
                    {
                        this.StatusIcon.Icon = Properties.Resources.StatusTrayIcon;
                    })
                    .DisposeWith(disposables);
            });


            // Create tray icon
            this.StatusIcon = new System.Windows.Forms.NotifyIcon();
            // Starts red until the first non-null status arrives, so an unknown status looks the
            // same as stopped.
            this.StatusIcon.Icon = Properties.Resources.StatusTrayIconRed;
            this.StatusIcon.Visible = true;

            this.StatusIcon.Click += StatusIcon_Click;
            this.StatusIcon.DoubleClick += StatusIcon_DoubleClick;


        }

        private void StatusIcon_DoubleClick(object sender, EventArgs e)
        {
            // Acts on Application.Current.MainWindow rather than on this instance. Making it
            // visible and setting Normal undoes both hiding and minimising.
            Application.Current.MainWindow.Visibility = Visibility.Visible;
            Application.Current.MainWindow.WindowState = WindowState.Normal;
        }

        private void StatusIcon_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The ViewModel dependency property.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
           nameof(ViewModel),
            typeof(ShellViewModel),
           typeof(ShellView),
           new PropertyMetadata(null));
        /// <summary>
        /// The ViewModel instance.
        /// </summary>
        public ShellViewModel ViewModel
        {
            get => (ShellViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
        /// <summary>
        /// ViewModel as per IViewFor interface.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (ShellViewModel)value;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            if (e.Cancel)
            {
                return;
            }

            // Disposing removes the icon from the notification area when the window closes.
            // Clearing the property drops this window's reference to it.
            this.StatusIcon.Dispose();
            this.StatusIcon = null;
        }
    }
}
