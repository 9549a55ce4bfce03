/*
 * Registers a string attached property, HeaderText, shown in designers for Expander elements, with
 * a null default and no change callback.
 */
using System.Windows;
using System.Windows.Controls;

namespace Sytaro.ConfigurationManager.UIHelpers
{
	public static class ExpanderHelper
	{
		[AttachedPropertyBrowsableForType(typeof(Expander))]
		public static string GetHeaderText(DependencyObject obj)
		{
			return (string)obj.GetValue(HeaderTextProperty);
		}

		public static void SetHeaderText(DependencyObject obj, string value)
		{
			obj.SetValue(HeaderTextProperty, value);
		}

		public static readonly DependencyProperty HeaderTextProperty =
			DependencyProperty.RegisterAttached("HeaderText", typeof(string), typeof(ExpanderHelper), new PropertyMetadata(null));
	}
}
