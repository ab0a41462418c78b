/*
 * Drives one price row of the station details screen. ResetCell and ShowTomorrow switch the third
 * column between the Update button and a colored next-day price. Tapping Update either sends a
 * recent government-sourced price to a reporting popup, or opens the UpdatePrice popup. That
 * popup's success callback saves the price, tries an upload, refreshes the details screen and
 * pulses the labels.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SolroNia.Models;
using System.Threading.Tasks;
using SolroNia.Views.Core;
using SolroNia.Views.Popups;
using Xamarin.Essentials;
using SolroNia.Models.Core;

namespace SolroNia.Views.Cells
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class StationDetailsPriceCell : ContentView
	{
		/// <summary>
		/// Static so the XAML row height can read it through x:Static; every cell shares the same
		/// value.
		/// </summary>
		public static double CellHeight = 75;
		public StationDetailsPriceCell()
		{
			InitializeComponent();
		}
		/// <summary>
		/// Must run before the cell shows another fuel, because ShowTomorrow hides BtnUpdate and
		/// nothing else brings it back.
		/// </summary>
		public void ResetCell()
		{
			BtnUpdate.IsVisible = true;
			GrdTomorrow.IsVisible = false;
			StationDetailsPriceCell_SizeChanged(null, null);
		}
		void StationDetailsPriceCell_SizeChanged(object sender, EventArgs e)
		{
		}
		/// <summary>
		/// A null p falls back to the BindingContext; if that is not a Price either, it shows a
		/// toast, sends a crash report and returns without saving.
		/// </summary>
		void UpdatePrice(Price p)
		{
			if (p == null)
			{
				p = BindingContext as Price;
				if (p == null)
				{
					Toast.Show(MainPage.Current, "Something went wrong.");
					Task.Run(() => Downloader.Get(Kore.url + "crash.php?ver=" + Kore.Ver + "&station=0&price=0&exception=" + Kore.UrlEncode("Cell 113: p is null")));
					return;
				}
			}
			// Stamping the time before saving makes the age label and the recency check in
			// BtnUpdate_Clicked treat this price as new.
			p.time = Time.UtcNow();
			// Only the selected fuel's price is copied onto the site record, which holds a single
			// price and time.
			if (FuelType.selected == p.fuel)
			{
				var site = StationList.GetSiteWithID(p.station);
				if (site != null)
				{
					site.price = p.price;
					site.priceTime = p.time;
					Database.SaveSite(site);
				}
			}
			// Set before SavePrice so the stored row already carries update = 1 when
			// UploadOfflineContent runs.
			p.update = 1;
			Database.SavePrice(p);
			// Upload and screen-refresh failures are reported and swallowed separately, so the
			// local save above stands either way.
			try
			{
				Downloader.UploadOfflineContent();
			}
			catch(Exception e)
			{
				Task.Run(() => Downloader.Get(Kore.url + "crash.php?ver=" + Kore.Ver + "&station=" + p.station.ToString() + "&price=" + p.price.ToString() + "&exception=" + Kore.UrlEncode("Cell 130: " + e.ToString())));
			}
			try
			{
				StationDetails.Current.UpdatePrice(p);
			}
			catch(Exception e)
			{
				Task.Run(() => Downloader.Get(Kore.url + "crash.php?ver=" + Kore.Ver + "&station=" + p.station.ToString() + "&price=" + p.price.ToString() + "&exception=" + Kore.UrlEncode("Cell 135: " + e.ToString())));
			}
		}
		void AnimateText(View v)
		{
			try
			{
				var scale = v.Scale;
				// Grows from the current scale to 1.5 over 200 ms, then shrinks to 1 from the
				// completion callback; both halves share the "ScaleTo" name, so AbortAnimation
				// stops either one.
				v.Animate("ScaleTo", (s) => v.Scale = s, scale, 1.5, 200, Easing.SinOut, () =>
				{
					v.Animate("ScaleTo", (s) => v.Scale = s, 1.5, 1, 200, Easing.SinOut);
				});
			}
			catch(Exception e)
			{
				Task.Run(() => Downloader.Get(Kore.url + "crash.php?ver=" + Kore.Ver + "&station=0&price=0&exception=" + Kore.UrlEncode("Cell 168: " + e.ToString())));
				v.AbortAnimation("ScaleTo");
                v.Scale = 1;
            }
		}
		/// <summary>
		/// A null t changes nothing, so an earlier next-day price stays visible until ResetCell.
		/// For example, 150.9 today against 152.9 tomorrow gives the up icon in red.
		/// </summary>
		public void ShowTomorrow(Price t)
		{
			if (t != null)
			{
				BtnUpdate.IsVisible = false;
				GrdTomorrow.IsVisible = true;
				LblTomPrice.Text = t.getPrice;
				// Requires the BindingContext to be a Price, since its price is read directly.
				if ((BindingContext as Price).price < t.price)
				{
					ImgTomPrice.Source = "priceup.png";
					LblTomPrice.TextColor = FuelColor.Red;
				}
				else if ((BindingContext as Price).price == t.price)
				{
					LblTomPrice.TextColor = FuelColor.Blue;
					ImgTomPrice.Source = null;
				}
				else
				{
					ImgTomPrice.Source = "pricedown.png";
					LblTomPrice.TextColor = FuelColor.Blue;
				}
			}
			StationDetailsPriceCell_SizeChanged(null, null);
		}

		private void BtnLog_Clicked(object sender, EventArgs e)
		{
			var price = this.BindingContext as Price;
			if (price != null)
				Logbook.Current?.AddToLogbook(price);
		}

		private void BtnUpdate_Clicked(object sender, EventArgs e)
		{
			var p = BindingContext as Price;
			if (p != null)
			{
				var howOld = Time.UtcNow() - p.time;
				// A negative source marks a feed price; such prices younger than 86400 get the
				// report popup, while older ones fall through to the normal update.
				if (p.source < 0 && howOld < 86400)
				{
					string agencyName = "";
					string link = "";
					if (p.source == -1)
					{
						agencyName = "Fuel Watch WA";
						link = "https://www.fuelwatch.wa.gov.au/fuelwatch/pages/public/contactFuelWatch.jspx";
					}
					else if (p.source == -2)
					{
						agencyName = "Fuel Check NSW";
						link = "https://www.service.nsw.gov.au/transaction/report-fuel-price-mismatch";
					}
					else if (p.source == -3)
					{
						agencyName = "the QLD Government";
						link = "https://www.resources.qld.gov.au/energy/initiatives/fuel-price-reporting/information-for-motorists/notify-fuel-prices";
					}
					var popup = new QuestionPopup("Incorrect Price?",
					"This price was provided by " + agencyName + ". " +
					"If you believe the price is incorrect, please notify them using the 'Report' button below.", "Back", "Report", null, (result) =>
					{
						if (result == 1)
						{
							Browser.OpenAsync(link, new BrowserLaunchOptions()
							{
								LaunchMode = BrowserLaunchMode.SystemPreferred,
								TitleMode = BrowserTitleMode.Show
							});
						}
					});
					MainPage.Current.AddPopup(popup);
					return;
				}
				// LblAge starts its pulse 200 ms after LblPrice, so the two animations are
				// staggered.
				var updatePopup = new UpdatePrice(p, (success) =>
				{
					if (success)
					{
						UpdatePrice(p);
						AnimateText(this.LblPrice);
						TaskEx.DelayRun(200, () => AnimateText(this.LblAge));
					}
				});
				MainPage.Current.AddPopup(updatePopup);
			}
		}

	}
}
