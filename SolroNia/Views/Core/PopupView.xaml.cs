/*
 * Wraps a dialog in a dimmed full-screen layer with a centred card, fading it in once layout
 * settles and out on close. On iOS, input dialogs sit inside a ScrollView that LiftKeyboard
 * scrolls. OnSizeAllocated and WaitForAnimate share the measure flag to delay the entrance.
 * RequestCancel forwards a cancel to the hosted dialog's own cancel or close method.
 */
using SolroNia.Models.Core;
using SolroNia.Views.Popups;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views.Core
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PopupView : ContentView
	{
		ScrollView scr;
		/// <summary>
		/// 0 before any layout, 2 while a settle timer is pending, 1 when a further layout arrived
		/// during that wait.
		/// </summary>
		int measure = 0;
		public PopupView(ContentView v, double maxWidth = -1)
		{
			InitializeComponent();

			// Create initial scrolling content to permit dialogs to scroll if keyboard input is being done beyond the last pixel
			if (Device.RuntimePlatform == Device.iOS)
			{
				if (v is InputPopup || v is UpdatePrice)
				{
					scr = new ScrollView()
					{
						Orientation = ScrollOrientation.Vertical,
						HorizontalOptions = LayoutOptions.Fill,
						VerticalOptions = LayoutOptions.Fill,
						Padding = new Thickness(0),
						Margin = new Thickness(0)
					};
					base.Content = scr;
					scr.Content = GrdOuter;
				}
			}

			GrdPopup.Content = v;
			// A maxWidth of -1 means no width was given, so the card falls back to 350.
			GrdPopup.WidthRequest = maxWidth == -1 ? 350 : maxWidth;
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			// Only the first allocation starts the wait; later ones set 1, restarting the pending
			// 100 ms timer.
			if (measure == 0)
				WaitForAnimate();
			else
				measure = 1;
			base.OnSizeAllocated(width, height);
		}

		void WaitForAnimate()
		{
			measure = 2;
			TaskEx.DelayRun(100, () =>
			{
				// Animation starts only after a full 100 ms with no new size allocation.
				if (measure == 2)
				{
					MyAnimation.Animate(this, "Show", x =>
					{
						GrdPopup.Scale = MathEx.Lerp(1.1, 1.0, x);
						Opacity = x;
					}, 0.0, 1.0, 250, Easing.SinOut);
				}
				else
					WaitForAnimate();
			});
		}

		void Background_Tapped(object sender, EventArgs e)
		{
		}

		public void Close()
		{
			MyAnimation.Animate(this, "Hide", x =>
			{
				GrdPopup.Scale = MathEx.Lerp(1.0, 0.9, x * 1.5);
				Opacity = 1 - x;
			}, 0.0, 1.0, 250, Easing.SinIn, () =>
			{
				// Removal waits for the hide animation to finish.
				MainPage.Current.RemovePopup(this);
			});
		}

		public void ContentView_SizeChanged(object sender, EventArgs e)
		{
			// Hide Content for any safe zones
			if (Device.RuntimePlatform == Device.iOS)
			{
				var m = Display.GetSafeZone(false);

				// Move Content based on Safe Zone
				Content.Margin = m;
			}
		}

		public void RequestCancel()
		{
			// There's a frame containing the actual content
			View v = GrdPopup.Content;

			if (v is DatePickerView)
				(v as DatePickerView).RequestCancel();

			else if (v is InputPopup)
				(v as InputPopup).RequestCancel();

			else if (v is ListPopup)
				(v as ListPopup).RequestCancel();

			else if (v is LoadingPopup)
				(v as LoadingPopup).RequestCancel();

			else if (v is QuestionPopup)
				(v as QuestionPopup).RequestCancel();

			else if (v is PriceGraph)
				(v as PriceGraph).Close();

			else if (v is MapSettings)
				(v as MapSettings).Close();

			else if (v is StreetView)
				(v as StreetView).Close();

			else if (v is UpdatePrice)
				(v as UpdatePrice).BtnClose_Clicked(null, null);
		}

		public void LiftKeyboard(double h)
		{
			TaskEx.DelayRun(100, () => {
				// Null outside iOS input dialogs, so the scroll is skipped there.
				scr?.ScrollToAsync(0, h / 2, true);
			});
		}
	}
}
