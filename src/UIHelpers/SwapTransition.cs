/*
 * A content control that holds two elements, FirstItem and SecondItem, and switches which one is
 * shown each time Swap changes. The callback looks at which item is visible now and ignores the
 * new Swap value, so every toggle of Swap, in either direction, flips the pair once. Both items
 * must be set before Swap first changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Sytaro.ConfigurationManager.UIHelpers
{
	public class SwapTransition : ContentControl
	{
		public SwapTransition() : base()
		{
		}

		public static readonly DependencyProperty FirstItemProperty =
			DependencyProperty.Register(nameof(FirstItem), typeof(FrameworkElement), typeof(SwapTransition), new PropertyMetadata(null));

		public FrameworkElement FirstItem
		{
			get { return (FrameworkElement)GetValue(FirstItemProperty); }
			set { SetValue(FirstItemProperty, value); }
		}

		public static readonly DependencyProperty SecondItemProperty =
			DependencyProperty.Register(nameof(SecondItem), typeof(FrameworkElement), typeof(SwapTransition), new PropertyMetadata(null));

		public FrameworkElement SecondItem
		{
			get { return (FrameworkElement)GetValue(SecondItemProperty); }
			set { SetValue(SecondItemProperty, value); }
		}

		public static readonly DependencyProperty SwapProperty =
			DependencyProperty.Register(nameof(Swap), typeof(bool), typeof(SwapTransition), new PropertyMetadata(false, SwapPropertyChangedCallback));

		public bool Swap
		{
			get { return (bool)GetValue(SwapProperty); }
			set { SetValue(SwapProperty, value); }
		}

		private static void SwapPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
		{
			if (!(dependencyObject is SwapTransition swap))
				return;
			FrameworkElement prevItem;
			FrameworkElement newItem;

			// Only a visible FirstItem counts as showing the first item; if FirstItem is Hidden or
			// Collapsed, SecondItem is treated as the one on screen.
			if (swap.FirstItem.Visibility == Visibility.Visible)
			{
				prevItem = swap.FirstItem;
				newItem = swap.SecondItem;
			}
			else
			{
				prevItem = swap.SecondItem;
				newItem = swap.FirstItem;
			}

			// The outgoing item is collapsed at once with no fade-out, and only the incoming item
			// fades in, from opacity 0 to 1 over 400 ms.
			prevItem.Opacity = 0;
			prevItem.Visibility = Visibility.Collapsed;
			newItem.Opacity = 0;
			newItem.Visibility = Visibility.Visible;

			var storyboard = new Storyboard();
			var transition = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(400));
			Storyboard.SetTarget(transition, newItem);
			Storyboard.SetTargetProperty(transition, new PropertyPath("Opacity"));
			storyboard.Children.Add(transition);
			storyboard.Begin();
		}
	}
}
