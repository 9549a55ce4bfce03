/*
 * Displays the X509Certificate2 held in the Certificate dependency property, which a parent view
 * binds to.
 */
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;

namespace Sytaro.ConfigurationManager.Views
{
  public partial class CertificateView : UserControl
  {
    public CertificateView()
    {
      InitializeComponent();

      // Only LayoutRoot is pointed at the control, not the control itself. Inner bindings can
      // reach Certificate, while the control's own DataContext stays inherited, so a parent's
      // binding to Certificate still resolves against the parent's context.
      LayoutRoot.DataContext = this;
    }

    public static readonly DependencyProperty CertificateProperty = DependencyProperty.Register("Certificate", typeof(X509Certificate2), typeof(CertificateView), new PropertyMetadata(null));
    public X509Certificate2 Certificate
    {
      get => (X509Certificate2) GetValue(CertificateProperty);
      set => SetValue(CertificateProperty, value);
    }
  }
}
