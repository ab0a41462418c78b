/*
 * Turns a Frame into a tappable button, the way ButtonGrid does for a Grid: a tap on an enabled
 * frame disables it for 100 ms, optionally flashes the background towards FlashColor, and then
 * raises Clicked. A Frame holds one child, so the flash tints the background instead of adding
 * an overlay.
 */
using System;
using SolroNia.Models.Core;
using Xamarin.Forms;

namespace SolroNia.Views.Core
{
	public class ButtonFrame : Frame
	{
		public event EventHandler Clicked;

		public static readonly BindableProperty FlashColorProperty =
			BindableProperty.Create(nameof(FlashColor), typeof(Color), typeof(ButtonFrame), FuelColor.Blue);

		public Color FlashColor
		{
			get { return (Color)GetValue(FlashColorProperty); }
			set { SetValue(FlashColorProperty, value); }
		}

		public static readonly BindableProperty ShowFlashAnimationProperty =
			BindableProperty.Create(nameof(ShowFlashAnimation), typeof(bool), typeof(ButtonFrame), true);

		public bool ShowFlashAnimation
		{
			get { return (bool)GetValue(ShowFlashAnimationProperty); }
			set { SetValue(ShowFlashAnimationProperty, value); }
		}

		bool flashing;
		Color back;

		public ButtonFrame()
		{
			Padding = new Thickness(0);
			GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(Tapped) });
		}

		void Tapped()
		{
			if (!IsEnabled)
				return;
			IsEnabled = false;
			TaskEx.DelayRun(100, () => IsEnabled = true);
			if (!ShowFlashAnimation)
			{
				Clicked?.Invoke(this, null);
				return;
			}

			// Starts half way to the flash colour and fades back over 180 ms; Clicked runs after
			// 50 ms, while the fade is still going.
			if (!flashing)
				back = BackgroundColor == Color.Default ? Color.White : BackgroundColor;
			flashing = true;
			Color flash = FlashColor;
			MyAnimation.Animate(this, "Flash", x =>
			{
				double f = 0.5 * (1 - x);
				BackgroundColor = new Color(back.R + (flash.R - back.R) * f, back.G + (flash.G - back.G) * f, back.B + (flash.B - back.B) * f, back.A);
			}, 0, 1, 180, Easing.Linear, () =>
			{
				BackgroundColor = back;
				flashing = false;
			});
			TaskEx.DelayRun(50, () => Clicked?.Invoke(this, null));
		}
	}
}
