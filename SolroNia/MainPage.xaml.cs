/*
 * Hosts the app's main screen, holding the map, station panels, popups, advert and loader inside
 * its grids, and exposes itself through the static Current so other views can add, remove and
 * reorder children. The constructor sets Current, and Loaded then finishes setup once loading is
 * done: it inserts the map and station details, removes the loader and decides whether the advert
 * is shown. Popups are kept in a list so that the back button and resizes can reach them.
 * LoadStartupUri waits until Loaded has run, then opens a site from a startup link.
 */
using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.Models.Map;
using SolroNia.Views;
using SolroNia.Views.Core;
using SolroNia.Views.Map;
using SolroNia.Views.Popups;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MainPage: ContentPage {
		/// <summary>
		/// Set in the constructor; the other views reach this page through it.
		/// </summary>
		public static MainPage Current = null;
		public static bool IsGoogleServices = true;
		public static string StartupUri { get; set; } = null;

		/// <summary>
		/// Counts retries of LoadStartupUri; it is reset to zero when the page is ready or when
		/// polling gives up.
		/// </summary>
		private int tries = 0;

		public MainPage () {
			Current = this;
			InitializeComponent ();
			if (Device.RuntimePlatform == Device.iOS) {
				MyEntry.iKeyboard.StartListening ();
				ActDownloading.Margin = new Thickness (15, 80, 0, 0);
			} else if (Device.RuntimePlatform == Device.UWP) {
				ActDownloading.HeightRequest = 10;
			}
		}

		/// <summary>
		/// Kept in the order added, so the last entry is the topmost popup.
		/// </summary>
		private List<PopupView> popups = new List<PopupView> ();

		/// <summary>
		/// Open layers are checked in a fixed order, and only the first match is closed; returning
		/// true keeps the app from handling the back press itself.
		/// </summary>
		protected override bool OnBackButtonPressed () {
			if (popups.Count > 0) {
				popups [popups.Count - 1].RequestCancel ();
				return true;
			}
			if (Views.SearchBar.Current?.isOpen == true) {
				Views.SearchBar.Current.Close (false);
				return true;
			}
			if (MyMap.Current?.isDraggingPin == true) {
				MyMap.Current.CancelDragPin (true);
				return true;
			}
			if (HistoryEditor.Current != null) {
				HistoryEditor.Current?.SlideOut ();
				return true;
			}
			if (StationEditor.Current?.isOpen == true) {
				StationEditor.Current.Close ();
				return true;
			}
			if (StationDetails.Current?.isOpen == true) {
				StationDetails.Current.SlideOut ();
				return true;
			}
			if (StationList.Current?.isOpen == true) {
				StationList.Current.SlideOut ();
				return true;
			}
			if (StationPopup.Current?.isOpen == true) {
				StationPopup.Current.Hide (true);
				return true;
			}
			if (Logbook.Current?.isOpen == true) {
				// A false result from CloseHistoryTab means no history tab was closed, so the
				// whole logbook slides out.
				if (!Logbook.Current.CloseHistoryTab ())
					Logbook.Current.SlideOut ();
				return true;
			} 
			return base.OnBackButtonPressed ();
		}

		public void Loaded () {
			BtnMapSettings.IsVisible = IsGoogleServices;
			GrdContent.IsEnabled = true;
			ContentPage_SizeChanged (null, null);
			StationList.Current?.Current_SizeChanged (this, null);
			StationPopup.Current?.Current_SizeChanged (this, null);
			
			// The map goes in at index 0 so it sits beneath the other content. StationDetails is
			// added last, and MoveViewOrder uses it as its default insertion point.
			MyMap map = new MyMap ();
			map.SetZoomView (GrdZoomIn);
			GrdContent.Children.Insert (0, map);
			GrdContent.Children.Add (new StationDetails ());
			GrdLogbook.Current_SizeChanged (Current, null);
			GrdLogbook.IsVisible = false;
			StnPopup.Current_SizeChanged (Current, null);
			StnPopup.IsVisible = false;
			// Removing the loader and nulling GrdLoader below is what lets LoadStartupUri go
			// ahead.
			GrdMain.Children.Remove (GrdLoader);

			// The advert is removed without Google services, on Android below 6, or on oppo
			// devices below 7. For example, oppo on Android 6 removes it, while another maker on
			// Android 6 loads it.
			if (!IsGoogleServices || (Device.RuntimePlatform == Device.Android && (DeviceInfo.Version.Major < 6 || (DeviceInfo.Manufacturer.ToLower () == "oppo" && DeviceInfo.Version.Major < 7))))
				RemoveAd ();
			else
				GrdAdvert.LoadAd ();

			// The preference defaults to true. timeFirstOpened is rewritten each time the welcome
			// popup is added.
			if (Preferences.Get ("shouldShowWelcome", true)) {
				Current.AddView (new WelcomePopup ());
				Preferences.Set ("timeFirstOpened", Time.UtcNow ());
			}
			Preferences.Set ("timesAppOpened", Preferences.Get ("timesAppOpened", 0) + 1);
			GrdLoader = null;
		}

		private void BtnFindLocation_Clicked (object sender, EventArgs e) {
			MyLocation.FindMyLocationAsync (true, false, true);
		}

		public void AddPopup (ContentView v, double maxWidth = -1) {
			Device.BeginInvokeOnMainThread (() => {
				PopupView popup = new PopupView (v, maxWidth);
				popups.Add (popup);
				GrdMain.Children.Add (popup);
			});
		}

		/// <summary>
		/// The list entry goes at once, so the back button stops targeting the popup before the
		/// grid removal runs on the main thread.
		/// </summary>
		public void RemovePopup (PopupView pop) {
			Device.BeginInvokeOnMainThread (() => {
				GrdMain.Children.Remove (pop);
			});
			popups.Remove (pop);
		}

		public void AddView (View v) {
			Device.BeginInvokeOnMainThread (() => {
				GrdMain.Children.Add (v);
			});
		}

		public void RemoveView (View v) {
			Device.BeginInvokeOnMainThread (() => {
				GrdMain.Children.Remove (v);
			});
		}

		public bool ContainsView (View v) {
			return GrdMain.Children.Contains (v);
		}

		public void MoveViewOrder (View view, View behind = null) {
			MoveViewOrder (view, behind == null ? -1 : GrdContent.Children.IndexOf (behind));
		}
		/// <summary>
		/// An index of -1 places the view just beneath StationDetails.Current.
		/// </summary>
		public void MoveViewOrder (View view, Int32 index = -1) {
			Device.BeginInvokeOnMainThread (() => {
				GrdContent.Children.Remove (view);
				if (index == -1)
					GrdContent.Children.Insert (GrdContent.Children.IndexOf (StationDetails.Current), view);
				else
					GrdContent.Children.Insert (index, view);
			});
		}

		private void GrdZoomIn_Clicked (object sender, EventArgs e) {
			MyMap.Current.ZoomIn (true);
		}

		/// <summary>
		/// On iOS, margins grow by the safe-zone insets. For example, a bottom inset of 34 puts the
		/// locate button at 123 and settings at 173. Every popup is then resized on all platforms.
		/// </summary>
		public void ContentPage_SizeChanged (Object sender, EventArgs e) {
			if (Device.RuntimePlatform == Device.iOS) {
				Thickness safeZone = Display.GetSafeZone (false);
				BtmBar.SetSafeZone (safeZone.Bottom);
				BtnLocateMe.Margin = new Thickness (0, 0, 15 + safeZone.Right, 89 + safeZone.Bottom);
				BtnMapSettings.Margin = new Thickness (0, 0, 15 + safeZone.Right, 139 + safeZone.Bottom);
				ActDownloading.Margin = new Thickness (15 + safeZone.Left, 70 + safeZone.Top, 0, 0);
				SrchBar.SetSafeZone (safeZone);
				GrdAdvert.BottomBorder = Display.GetSafeZone (true).Bottom + 1;
			}
			MyMap.Current?.SetZoomInButtonsMargin ();
			foreach (PopupView pop in popups)
				pop.ContentView_SizeChanged (Current, null);
		}

		public void RemoveAd () {
			Device.BeginInvokeOnMainThread (() => {
				if (GrdAdvert != null) {
					GrdMain.Children.Remove (GrdAdvert);
				}
			});
		}

		public void RefreshAd () {
			Device.BeginInvokeOnMainThread (() => {
				if (GrdAdvert != null && IsGoogleServices) {
					// This is the same device test Loaded uses, negated, so excluded devices never
					// refresh an advert.
					if (Device.RuntimePlatform != Device.Android || (DeviceInfo.Version.Major >= 6 && (DeviceInfo.Manufacturer.ToLower () != "oppo" || DeviceInfo.Version.Major >= 7)))
						GrdAdvert.RefreshAd ();
				}
			});
		}

		public void LoadStartupUri () {
			// Polls every 100 ms until the page has a width and the loader is gone. The calls that
			// raise tries to 1 through 19 reschedule, and the twentieth gives up.
			if (Width < 1 || GrdLoader != null) {
				if (++tries < 20) {
					TaskEx.DelayRun (100, () => LoadStartupUri ());
					return;
				}
				tries = 0;
				return;
			}
			tries = 0;
			if (StartupUri != null) {
				String uri = StartupUri.Trim ();
				Int32 i = uri.IndexOf ("://");
				String [] strings = null;
				if (i != -1) {
					strings = uri.Substring (i + 3).Split ('/');
					strings [0] = strings [0].ToLower ();
					if (strings [0] == "site") {
						int id = strings.Length > 1 ? strings [1].ToInt () : 0;
						Models.Site s = StationList.GetSiteWithID (id);
						if (s != null && StationDetails.Current != null)
							TaskEx.DelayRun (1000, () => {
								MyMap.Current.ZoomIn (false);
								MyMap.Current.MoveMapTo (s.loc);
								Task.Run (async () => {
									Int32 t = 0;
									do { // keep waiting until the custom map pin for the site gets created
										if (++t == 50) // and wait for a max number of intervals
											return;
										await Task.Delay (100);
									} while (MyMap.Current.GetCustomMapPin (s.id, false) == null);
									// map pin has been now been created
									Device.BeginInvokeOnMainThread (() => {
										MyMap.Current.GetCustomMapPin (s.id, false)?.Select ();
									});
									StartupUri = null;
								});
							});
					}
				}
			}
		}

		private void BtnMapSettings_Clicked (Object sender, EventArgs e) {
			Current.AddPopup (new SolroNia.Views.Popups.MapSettings (), 280);
		}

		/// <summary>
		/// Use loading to signal to the user that the app is currently doing a large amount of processing which will take a few moments
		/// Currently this function only activates the activity indicator at the top..
		/// </summary>
		/// <param name="show"></param>
		public void ShowLoading (Boolean show) {
			ActDownloading.IsRunning = show;
		}
	}
}
