/*
 * Provides attached properties that animate a control. HoverHighlight fades the foreground colour
 * toward HighlightColor or back, and PressHighlight pulses the control's scale. Setting
 * HighlightColor also saves the control's current foreground colour into the private NormalColor
 * property, and hover-off fades back to that colour. HighlightColor must therefore be set while
 * the foreground still has its resting colour and before any hover. Every callback ignores objects
 * that are not a Control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Sytaro.ConfigurationManager.UIHelpers
{
	public static class HighlightAssist
	{
		public static readonly DependencyProperty HighlightColorProperty =
			DependencyProperty.RegisterAttached("HighlightColor", typeof(Color), typeof(HighlightAssist),
			new PropertyMetadata(Brushes.Black.Color, HighlightColorPropertyChangedCallback));

		public static Color GetHighlightColor(DependencyObject obj)
		{
			return (Color)obj.GetValue(HighlightColorProperty);
		}

		public static void SetHighlightColor(DependencyObject obj, Color value)
		{
			obj.SetValue(HighlightColorProperty, value);
		}

		private static void HighlightColorPropertyChangedCallback(DependencyObject dependencyObject,
			DependencyPropertyChangedEventArgs e)
		{
			if (!(dependencyObject is Control control))
				return;
			// Requires Foreground to be a SolidColorBrush, because any other brush type makes this
			// cast throw; the colour saved is the one present at the moment HighlightColor
			// changes.
			SetNormalColor(dependencyObject, ((SolidColorBrush)control.Foreground).Color);
		}

		private static readonly DependencyProperty NormalColorProperty =
			DependencyProperty.RegisterAttached("NormalColor", typeof(Color), typeof(HighlightAssist), new PropertyMetadata(Brushes.Black.Color));

		private static Color GetNormalColor(DependencyObject obj)
		{
			return (Color)obj.GetValue(NormalColorProperty);
		}

		private static void SetNormalColor(DependencyObject obj, Color value)
		{
			obj.SetValue(NormalColorProperty, value);
		}

		public static readonly DependencyProperty HoverHighlightProperty = DependencyProperty.RegisterAttached(
			"HoverHighlight", typeof(bool), typeof(HighlightAssist), new PropertyMetadata(false, HoverHighlightPropertyChangedCallback));

		public static bool GetHoverHighlight(DependencyObject obj)
		{
			return (bool)obj.GetValue(HoverHighlightProperty);
		}

		public static void SetHoverHighlight(DependencyObject obj, bool value)
		{
			obj.SetValue(HoverHighlightProperty, value);
		}

		private static void HoverHighlightPropertyChangedCallback(DependencyObject dependencyObject,
			DependencyPropertyChangedEventArgs e)
		{
			if (!(dependencyObject is Control control))
				return;

			var newValue = (bool)e.NewValue;

			var time = TimeSpan.FromMilliseconds(200);
			var duration = new Duration(time);
			// True animates to HighlightColor and false animates to the saved NormalColor. Only a
			// target is given, so each fade starts from whatever colour the foreground currently
			// has and lasts 200 ms.
			var highlight = newValue ? GetHighlightColor(dependencyObject) : GetNormalColor(dependencyObject);
			var colorAnimation = new ColorAnimation(highlight, duration);
			Storyboard.SetTarget(colorAnimation, control);

			// The path reaches through the control's current Foreground brush to its Color
			// property.
			Storyboard.SetTargetProperty(colorAnimation, new PropertyPath("Foreground.Color"));

			var storyboard = new Storyboard { Duration = duration };
			storyboard.Children.Add(colorAnimation);
			storyboard.Begin();
		}

		public static readonly DependencyProperty PressHighlightProperty =
			DependencyProperty.RegisterAttached("PressHighlight", typeof(bool), typeof(HighlightAssist),
				new PropertyMetadata(false, PressHighlightPropertyChangedCallback));

		public static bool GetPressHighlight(DependencyObject obj)
		{
			return (bool)obj.GetValue(PressHighlightProperty);
		}

		public static void SetPressHighlight(DependencyObject obj, bool value)
		{
			obj.SetValue(PressHighlightProperty, value);
		}

		private static void PressHighlightPropertyChangedCallback(DependencyObject dependencyObject,
			DependencyPropertyChangedEventArgs e)
		{
			if (!(dependencyObject is Control control))
				return;

			var newValue = (bool)e.NewValue;
			// Scaling to 1.1 on both axes around the centre, set by origin 0.5,0.5, enlarges the
			// control by ten percent.
			var target = 1.1;
			var time = TimeSpan.FromMilliseconds(100);
			var easing = new QuadraticEase();

			// A new ScaleTransform is assigned on every change and replaces any RenderTransform
			// the control had.
			var transform = new ScaleTransform(1, 1);
			control.RenderTransformOrigin = new Point(0.5, 0.5);
			control.RenderTransform = transform;
			var storyboard = new Storyboard();
			var scaleXAnimation = new DoubleAnimation { Duration = time, From = 1, To = target, EasingFunction = easing };
			Storyboard.SetTargetProperty(scaleXAnimation, new PropertyPath("RenderTransform.ScaleX"));
			Storyboard.SetTarget(scaleXAnimation, control);
			var scaleYAnimation = new DoubleAnimation { Duration = time, From = 1, To = target, EasingFunction = easing };
			Storyboard.SetTargetProperty(scaleYAnimation, new PropertyPath("RenderTransform.ScaleY"));
			Storyboard.SetTarget(scaleYAnimation, control);
			storyboard.Children.Add(scaleXAnimation);
			storyboard.Children.Add(scaleYAnimation);

			// On press the scale runs from 1 to 1.1 in 100 ms and then holds at the peak. On
			// release, AutoReverse makes the run last 200 ms, and seeking to 100 ms starts at the
			// peak, so only the shrink from 1.1 back to 1 is seen.
			if (newValue)
				storyboard.Begin();
			else
			{
				storyboard.AutoReverse = true;
				storyboard.Begin();
				storyboard.Seek(time);
				storyboard.Resume();
			}
		}
	}
}
