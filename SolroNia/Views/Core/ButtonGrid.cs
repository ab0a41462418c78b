/*
 * Turns a Grid into a tappable button. One shared tap command receives the tapped grid as its
 * parameter, briefly disables it, optionally plays a fading colour overlay, and then raises
 * Clicked and runs the bound Command. When Shadow is on, a ShadowBoxView sits beneath all other
 * children. The three shadow properties are copied onto it when it is created and forwarded to it
 * on later changes. The flash overlay reuses the shadow's radius so both outlines line up.
 */
using System;
using SolroNia.Models.Core;
using Xamarin.Forms;

namespace SolroNia.Views.Core
{
	public class ButtonGrid: Grid
	{
        /// <summary>
        /// Corner radius of the flash when Shadow is off; any negative value, such as the default
        /// -1, falls back to half the smaller side.
        /// </summary>
        public double FlashRadius { get; set; } = -1;

		/// <summary>
		/// An unset background becomes Transparent, and the recognizer passes this grid as the
		/// parameter so the single static command knows which grid was tapped.
		/// </summary>
		public ButtonGrid()
		{
			if(BackgroundColor == Color.Default)
			{
				BackgroundColor = Color.Transparent;
			}

			TapGestureRecognizer tap = new TapGestureRecognizer()
            {
                Command = cmd,
                CommandParameter = this,
            };
            GestureRecognizers.Add(tap);
		}

	    #region Shadow
        private ShadowBoxView shadow;

	    public static readonly BindableProperty ShadowProperty =
            BindableProperty.Create(nameof(Shadow), typeof(bool), typeof(ButtonGrid), default(bool), propertyChanged: OnShadowChanged);

        public bool Shadow
        {
            get { return (bool)GetValue(ShadowProperty); }
            set { SetValue(ShadowProperty, value); }
        }

        private static void OnShadowChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is ButtonGrid grid)
            {
                bool val = (bool)newValue;
                // The null checks make repeated true or false values no-ops, so at most one shadow
                // exists. Index 0 keeps it under every other child, and its look is copied from
                // the current shadow properties.
                if (val && grid.shadow == null)
                {
                    grid.Children.Insert(0, grid.shadow = new ShadowBoxView()
                    {
                        Color = grid.ShadowBackgroundColor,
                        Margin = grid.ShadowMargin,
                        Radius = grid.ShadowRadius,
                    });
                }
                else if (!val && grid.shadow != null)
                {
                    grid.Children.Remove(grid.shadow);
                    grid.shadow = null;
                }
            }
        }

        public static readonly BindableProperty ShadowBackgroundColorProperty =
            BindableProperty.Create(nameof(ShadowBackgroundColor), typeof(Color), typeof(ButtonGrid), Color.White, propertyChanged: OnShadowBackgroundColorChanged);

        public Color ShadowBackgroundColor
        {
            get { return (Color)GetValue(ShadowBackgroundColorProperty); }
            set { SetValue(ShadowBackgroundColorProperty, value); }
        }
        private static void OnShadowBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // While no shadow exists, the new value is only stored, and it is picked up when
            // Shadow next creates one; the radius and margin handlers below work the same way.
            if (bindable is ButtonGrid grid && grid.shadow != null)
            {
                grid.shadow.Color = (Color)newValue;
            }
        }

        public static readonly BindableProperty ShadowRadiusProperty =
            BindableProperty.Create(nameof(ShadowRadius), typeof(double), typeof(ButtonGrid), ShadowBoxView.CornerRadius, propertyChanged: OnShadowRadiusChanged);

        public double ShadowRadius
        {
            get { return (double)GetValue(ShadowRadiusProperty); }
            set { SetValue(ShadowRadiusProperty, value); }
        }
        private static void OnShadowRadiusChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is ButtonGrid grid && grid.shadow != null)
            {
                grid.shadow.Radius = (double)newValue;
            }
        }

        public static readonly BindableProperty ShadowMarginProperty =
            BindableProperty.Create(nameof(ShadowMargin), typeof(Thickness), typeof(ButtonGrid), new Thickness(0), propertyChanged: OnShadowMarginChanged);

        public Thickness ShadowMargin
        {
            get { return (Thickness)GetValue(ShadowMarginProperty); }
            set { SetValue(ShadowMarginProperty, value); }
        }
        private static void OnShadowMarginChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is ButtonGrid grid && grid.shadow != null)
            {
                grid.shadow.Margin = (Thickness)newValue;
            }
        }
	    #endregion

        #region Command
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(System.Windows.Input.ICommand), typeof(ButtonGrid), null);

        public System.Windows.Input.ICommand Command
        {
            get { return (System.Windows.Input.ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        /// <summary>
        /// Shared by every ButtonGrid. A tap on a disabled grid is ignored, and a delayed callback
        /// re-enables the grid after DelayRun's 100, which blocks rapid repeat taps.
        /// </summary>
        private static Command cmd = new Command((object a) =>
        {
            if (a is ButtonGrid btn && btn.IsEnabled)
            {
	            btn.IsEnabled = false;
                TaskEx.DelayRun(100, () =>
                    {
                        btn.IsEnabled = true;
                    });
                // With the flash on, Clicked and Command run from the flash's delayed callback
                // instead of straight away. Either way, Clicked fires before Command and both
                // receive the grid.
                if (btn.ShowFlashAnimation)
                {
                    btn.FlashAnimation(btn, () =>
                        {
                            btn.Clicked?.Invoke(btn, null);
                            btn.Command?.Execute(btn);
                        });
                }
                else
                {
                    btn.Clicked?.Invoke(btn, null);
                    btn.Command?.Execute(btn);
                }
            }
        });

	    public static readonly BindableProperty ClickedProperty =
            BindableProperty.Create(nameof(Clicked), typeof(EventHandler), typeof(ButtonGrid), null);

	    public event EventHandler Clicked;
        #endregion

        #region FlashAnimation
        public static readonly BindableProperty FlashColorProperty =
            BindableProperty.Create(nameof(FlashColor), typeof(Color), typeof(ButtonGrid), FuelColor.Blue);

        public Color FlashColor
        {
            get { return (Color)GetValue(FlashColorProperty); }
            set { SetValue(FlashColorProperty, value); }
        }

        public static readonly BindableProperty ShowFlashAnimationProperty =
            BindableProperty.Create(nameof(ShowFlashAnimation), typeof(bool), typeof(ButtonGrid), true);

        public bool ShowFlashAnimation
        {
            get { return (bool)GetValue(ShowFlashAnimationProperty); }
            set { SetValue(ShowFlashAnimationProperty, value); }
        }

        private void FlashAnimation(ButtonGrid btn, Action callback)
        {
            btn.IsEnabled = false;
            // Radius example: with Shadow off, FlashRadius -1 and a 120 by 40 grid, the radius is
            // min(120, 40) / 2 = 20, a pill shape. With Shadow on, the shadow's radius is used
            // instead.
            BoxView boxFlash = new BoxView()
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                InputTransparent = true,
                Color = FlashColor,
                Opacity = 0.5,
                CornerRadius = (CornerRadius)(Shadow ? shadow.Radius : FlashRadius >= 0 ? FlashRadius : Math.Min(Width, Height) / 2),
            };
            // Spanning every defined column and row makes the overlay cover the whole grid, not
            // just the first cell.
            if (ColumnDefinitions.Count > 1)
            {
                SetColumnSpan(boxFlash, ColumnDefinitions.Count);
            }
            if (RowDefinitions.Count > 1)
            {
                SetRowSpan(boxFlash, RowDefinitions.Count);
            }
            // With a shadow, the overlay goes at index 1, above the shadow and below the content;
            // otherwise it goes just below the last child.
            Children.Insert(Shadow ? 1 : Children.Count - 1, boxFlash);

            // The step sets opacity to 1 - x as x runs from 0 to 1 over a length of 180, so it
            // overrides the starting 0.5 and fades to 0. On finish, the overlay is removed and the
            // grid is re-enabled.
            MyAnimation.Animate(boxFlash, "Hide", x =>
            {
                boxFlash.Opacity = 1 - x;
            }, 0, 1, 180, Easing.Linear, () =>
            {
                Children.Remove(boxFlash);
                btn.IsEnabled = true;
            });

            // The action runs after 50 while the fade is still going, so it does not wait for the
            // overlay to vanish.
            TaskEx.DelayRun(50, () =>
            {
                callback?.Invoke();
            });
        }
	    #endregion
	}
}
