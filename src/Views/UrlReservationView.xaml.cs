/*
 * Exposes a UrlReservation as a dependency property and makes the control itself the data context
 * of LayoutRoot. Bindings inside the layout can then reach the reservation by the path
 * UrlReservation, while the control's own DataContext stays free for whatever its parent supplies.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Sytaro.ConfigurationManager.Models;

namespace Sytaro.ConfigurationManager.Views
{
    /// <summary>
    /// Interaction logic for UrlReservationView.xaml
    /// </summary>
    public partial class UrlReservationView : UserControl
    {
        public UrlReservationView()
        {
            InitializeComponent();
            LayoutRoot.DataContext = this;
        }

        public static readonly DependencyProperty UrlReservationProperty = DependencyProperty.Register(
            nameof(UrlReservation),
            typeof(UrlReservation),
            typeof(UrlReservationView),
            new PropertyMetadata(null));

        public UrlReservation UrlReservation
        {
            get { return (UrlReservation)GetValue(UrlReservationProperty); }
            set { SetValue(UrlReservationProperty, value); }
        }

    }
}
