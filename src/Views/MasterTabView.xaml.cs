/*
 * Hosts a tab control driven by its view model: on activation the tab list comes from the view
 * model and the selected tab stays in sync both ways, with all bindings disposed when the control
 * deactivates.
 */
using Sytaro.ConfigurationManager.ViewModels;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;

namespace Sytaro.ConfigurationManager.Views
{
    public partial class MasterTabView : UserControl, IViewFor<MasterTabViewModel>
    {
        /// <summary>
        /// Backed by a dependency property so WPF can assign the view model; it defaults to null.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(MasterTabViewModel), typeof(MasterTabView), new PropertyMetadata(null));

        public MasterTabViewModel ViewModel
        {
            get { return (MasterTabViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (MasterTabViewModel)value;
        }

        public MasterTabView()
        {
            InitializeComponent();
            this.WhenActivated(disposables =>
            {
                this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.TabItems, v => v.tabs.ItemsSource).DisposeWith(disposables);
                // Two-way, so switching tabs updates SelectedItem and setting SelectedItem in code
                // switches the visible tab.
                this.Bind(ViewModel, vm => vm.SelectedItem, v => v.tabs.SelectedItem).DisposeWith(disposables);
            });
        }
    }
}
