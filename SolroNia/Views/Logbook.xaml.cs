/*
 * Runs the slide-in side panel that shows one car's fuel log. Loading a car saves its id (and, if
 * asked, a full date range) in Preferences and reads that car's history from the database. On the
 * main thread it then fills in the economy figures and the distance between entries before binding
 * the summary and history grids. Each step that fails is reported to a remote crash endpoint in
 * the background, and the later steps still run. Panel width follows the main page size. Sliding
 * in and out, and switching between the two tabs, animate TranslationX.
 */
using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.ViewModels;
using SolroNia.Views.Map;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Logbook : ContentView
	{
		/// <summary>
		/// Set to the most recently constructed instance so other views can reach the panel.
		/// </summary>
		public static Logbook Current;
		public MyCar CurrentCar;
		public MyCarVM CurrentCarVM;
		/// <summary>
		/// Set when a slide starts, not when it ends; the size handler reads it to decide whether
		/// the panel stays off screen.
		/// </summary>
		public bool isOpen;
		/// <summary>
		/// 0 is the summary tab and 1 is the history tab.
		/// </summary>
		int tabSelected = 0;

		public Logbook()
		{
			InitializeComponent();
			Current = this;

			// MainPage.Current must already exist when this view is constructed.
			MainPage.Current.SizeChanged += Current_SizeChanged;
		}

		public void LoadCar(MyCar c, bool resetDateRange = true)
		{
			// A null car is only reported; no state or preference changes.
			if (c == null)
			{
				Task.Run(() =>
			   {
				   return Downloader.Get(Kore.url + "crash.php?ver=" + Kore.Ver + "&station=123&price=0&exception=" + Kore.UrlEncode("Log 32: car is null"));
			   });

				return;
			}

			if (resetDateRange)
			{
				// The widest int range means the history query covers every date.
				Preferences.Set("logbookDateStart", int.MinValue);
				Preferences.Set("logbookDateEnd", int.MaxValue);
				GrdSummary.ResetDateLabels();
			}
			Preferences.Set("myCarID", c.id);
			CurrentCar = c;
			CurrentCarVM = new MyCarVM { car = c };
			try
			{
				// If this throws, the error is reported and the main-thread steps below run with
				// whatever history the view model holds.
				CurrentCarVM.history = Database.GetCarHistory(c.id, Preferences.Get("logbookDateStart", int.MinValue), Preferences.Get("logbookDateEnd", int.MaxValue));
			}
			catch (Exception e)
			{
				Task.Run(() =>
			   {
				   return Downloader.Get(Kore.url + "crash.php?ver=" + Kore.Ver + "&station=123&price=0&exception=" + Kore.UrlEncode("Log 43: " + e.ToString()));
			   });
			}
			// Economy must be computed before UpdateEconomy and binding so the grids show the new
			// values.
			Device.BeginInvokeOnMainThread(() =>
		   {
			   try
			   {
				   CalculateEconomy(CurrentCarVM.history);
			   }
			   catch (Exception e)
			   {
				   Task.Run(() =>
				  {
					  return Downloader.Get(Kore.url + "crash.php?ver=" + Kore.Ver + "&station=123&price=0&exception=" + Kore.UrlEncode("Log 49: " + e.ToString()));
				  });
			   }
			   try
			   {
				   CalculateDistanceBetween(CurrentCarVM.history);
			   }
			   catch (Exception e)
			   {
				   Task.Run(() =>
				  {
					  return Downloader.Get(Kore.url + "crash.php?ver=" + Kore.Ver + "&station=123&price=0&exception=" + Kore.UrlEncode("Log 54: " + e.ToString()));
				  });
			   }
			   try
			   {
				   CurrentCarVM.UpdateEconomy();
			   }
			   catch (Exception e)
			   {
				   Task.Run(() =>
				  {
					  return Downloader.Get(Kore.url + "crash.php?ver=" + Kore.Ver + "&station=123&price=0&exception=" + Kore.UrlEncode("Log 59: " + e.ToString()));
				  });
			   }
			   try
			   {
				   GrdSummary.BindingContext = CurrentCarVM;
			   }
			   catch (Exception e)
			   {
				   Task.Run(() =>
				  {
					  return Downloader.Get(Kore.url + "crash.php?ver=" + Kore.Ver + "&station=123&price=0&exception=" + Kore.UrlEncode("Log 64: " + e.ToString()));
				  });
			   }
			   try
			   {
				   GrdHistory.SetListSource(CurrentCarVM.history);
			   }
			   catch (Exception e)
			   {
				   Task.Run(() =>
				  {
					  return Downloader.Get(Kore.url + "crash.php?ver=" + Kore.Ver + "&station=123&price=0&exception=" + Kore.UrlEncode("Log 69: " + e.ToString()));
				  });
			   }
		   });
		}

		public void CalculateDistanceBetween(ObservableCollection<History> history)
		{
			// Entries are expected newest first: odometers 1500 then 1200 give 300 on the first
			// entry. The last entry is not set.
			for (int i = 0; i < history.Count - 1; i++)
			{
				history[i].DistanceBetween = history[i].odometer - history[i + 1].odometer;
			}
		}

		public void CalculateEconomy(ObservableCollection<History> history)
		{
			int numberOfFullTanks = 0;
			foreach (var h in history)
				if (h.full) numberOfFullTanks++;

			// At least two full fills are needed to bound a stretch of driving.
			if (numberOfFullTanks > 1)
			{
				for (int i = 0; i < history.Count; i++)
				{
					double distance = 0;
					double litres = 0;
					double cost = 0;
					if (history[i].full)
					{
						// Returns -1 for the oldest full fill, so both loops below are skipped and
						// that stretch gets no figures.
						var ftIndex = GetNextFullTank(history, i + 1);
						// Example: full at 1500 with 30 L, partial at 1300 with 10 L, full at
						// 1000. Distance is 200 + 300 = 500. Litres are 40, because fuel at the
						// closing full fill is excluded.
						for (int j = i; j <= ftIndex; j++)
						{
							if (j > 0 && j > i)
								distance += history[j - 1].odometer - history[j].odometer;

							if (j < ftIndex)
							{
								litres += history[j].litres;
								cost += history[j].cost;
							}
						}

						// Writes the same figures to every entry from i up to the one before
						// ftIndex; 500 km on 40 L gives 12.5 km/L and 8 L/100 km.
						for (int j = i + 1; j <= ftIndex; j++)
						{
							if (j > 0)
							{
								history[j - 1].kml = distance / litres;
								history[j - 1].l100 = 100 / distance * litres;
								history[j - 1].kmDollar = distance / cost;
								history[j - 1].dollar100 = 100 / distance * cost;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns true only when it moved from the history tab back to the summary tab.
		/// </summary>
		public bool CloseHistoryTab()
		{
			if (tabSelected == 1)
			{
				SelectButton(0);
				return true;
			}
			return false;
		}

		int GetNextFullTank(ObservableCollection<History> history, int start)
		{
			for (int i = start; i < history.Count; i++)
				if (history[i].full)
					return i;

			return -1;
		}

		public void Current_SizeChanged(object sender, EventArgs e)
		{
			MainPage _parent = sender as MainPage;
			if (_parent != null)
			{
				double width = _parent.Width;
				// Up to 430 wide the panel takes the full width. Wider screens use 45% clamped to
				// 340–430: 700 gives 340 and 1000 gives 430.
				if (width <= 430)
					WidthRequest = Math.Min(width, 430);
				else
					WidthRequest = Math.Max(340, Math.Min(width * .45, 430));
				// When closed, the panel is kept 10 units past its own width.
				TranslationX = isOpen ? 0 : WidthRequest + 10;
				if (Device.RuntimePlatform == Device.iOS)
				{
					var sz = Display.GetSafeZone(false);
					GrdMain.RowDefinitions[0].Height = new GridLength(sz.Top);
					GrdSummary.Margin = new Thickness(0, 0, sz.Right, 0);
				}
			}
		}

		public void SlideIn()
		{
			// GrdMain stays disabled while a slide runs, so calls made during an animation are
			// ignored.
			if (GrdMain.IsEnabled)
			{
				IsVisible = true;
				GrdMain.IsEnabled = false;
				isOpen = true;
				BottomBar.Current.SetLogbookImage(true);
				if (StationPopup.Current.isOpen) StationPopup.Current.Hide(true);
				// The station list is closed when two panels would leave less than 50 units of
				// map.
				if (StationList.Current.isOpen && MainPage.Current.Width - WidthRequest * 2 < 50) StationList.Current.SlideOut();
				MyAnimation.Animate(this, "Show",
				x => TranslationX = x, TranslationX, 0, 250, Easing.SinOut, () =>
				{
					GrdMain.IsEnabled = true;
					TranslationX = 0;
					MyMap.Current?.SetZoomInButtonsMargin();
				});
			}
		}

		public void SetSafeZone(Thickness safeZone)
		{
			// The extra 64 at the bottom keeps clear of the bottom bar. BoxOrange's negative top
			// margin lets it extend into the top inset.
			Margin = new Thickness(0, safeZone.Top, 0, safeZone.Bottom + 64);
			BoxOrange.Margin = new Thickness(0, -safeZone.Top, 0, 0);
		}

		public void SlideOut()
		{
			if (GrdMain.IsEnabled)
			{
				GrdMain.IsEnabled = false;
				isOpen = false;
				MyAnimation.Animate(this, "Hide",
				x => TranslationX = x, TranslationX, WidthRequest + 10, 250, Easing.SinIn, () =>
				{
					IsVisible = false;
					GrdMain.IsEnabled = true;
					MyMap.Current?.SetZoomInButtonsMargin();
					BottomBar.Current.SetLogbookImage(false);
					// The map's left padding matches the station list's width when that list is
					// open.
					MyMap.Current?.SetPadding(new Thickness(StationList.Current.isOpen ? StationList.Current.Width : 0, 0, 0, 0));
				});
			}
		}

		private void GrdMain_SizeChanged(object sender, EventArgs e)
		{
			BoxSelected.WidthRequest = GrdMain.Width / 2;
			// Keeps the indicator on the right half if it was there before the resize.
			BoxSelected.TranslationX = BoxSelected.TranslationX > 0 ? GrdMain.Width / 2 : 0;
			GrdSummary.TranslationX = (tabSelected == 0 ? 0 : -Width);
			GrdHistory.TranslationX = (tabSelected == 1 ? 0 : Width);
		}

		private void BtnSummary_Clicked(object sender, EventArgs e)
		{
			SelectButton(0);
		}

		private void BtnLogbook_Clicked(object sender, EventArgs e)
		{
			SelectButton(1);
		}

		void SelectButton(int v)
		{
			tabSelected = v;
			MyAnimation.Animate(BoxSelected, "TranslationX",
				x =>
				{
					// Each frame moves the current position toward the target by the progress x,
					// so the element reaches the target when x is 1.
					BoxSelected.TranslationX = MathEx.Lerp(BoxSelected.TranslationX, v == 1 ? Width / 2 : 0, x);
					GrdSummary.TranslationX = MathEx.Lerp(GrdSummary.TranslationX, v == 0 ? 0 : -Width, x);
					GrdHistory.TranslationX = MathEx.Lerp(GrdHistory.TranslationX, v == 1 ? 0 : Width, x);
				}, 0, 1, 200, Easing.SinOut);
		}

		public void AddToLogbook(Price p)
		{
			GrdHistory.AddToLogbook(p);
		}

		public void RefreshGraphs()
		{
			GrdSummary.RefreshGraphs();
		}

		public void ScrollToHistory(History h)
		{
			GrdHistory?.ScrollTo(h);
		}
	}
}
