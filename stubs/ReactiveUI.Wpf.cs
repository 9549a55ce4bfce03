/*
 * Stand-in for ReactiveUI.WPF, which no registry here serves, so that the program builds off
 * Windows (see README). RoutedViewHost shows the view that ReactiveUI's view locator finds for the
 * router's current view model, ViewModelViewHost the one for its ViewModel; PlatformOperations is
 * the other member the program names. Windows builds use the real package.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://reactiveui.net", "ReactiveUI")]

namespace ReactiveUI
{
    public class PlatformOperations
    {
    }

    public class RoutedViewHost : ContentControl
    {
        public static readonly DependencyProperty RouterProperty = DependencyProperty.Register(
            nameof(Router), typeof(RoutingState), typeof(RoutedViewHost),
            new PropertyMetadata(null, (d, e) => ((RoutedViewHost)d).Follow((RoutingState)e.NewValue)));

        private IDisposable _subscription;

        public RoutingState Router
        {
            get => (RoutingState)GetValue(RouterProperty);
            set => SetValue(RouterProperty, value);
        }

        private void Follow(RoutingState router)
        {
            _subscription?.Dispose();
            _subscription = router?.CurrentViewModel.Subscribe(vm => Content = ViewModelViewHost.ViewFor(vm));
        }
    }

    public class ViewModelViewHost : ContentControl
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(object), typeof(ViewModelViewHost),
            new PropertyMetadata(null, (d, e) => ((ViewModelViewHost)d).Content = ViewFor(e.NewValue)));

        public object ViewModel
        {
            get => GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        internal static object ViewFor(object viewModel)
        {
            if (viewModel == null)
            {
                return null;
            }

            var view = ViewLocator.Current.ResolveView(viewModel);
            if (view != null)
            {
                view.ViewModel = viewModel;
            }

            return view;
        }
    }
}
