/*
 * Provides the slide-up form that adds a fuel purchase or edits an existing one, then saves it and
 * inserts it into the current car's logbook history. The constructor either binds an existing
 * History or fills defaults, sizes the panel through the same handler that later follows MainPage
 * resizes, and starts SlideIn after a short delay. While the user types, the text-changed handlers
 * filter input and keep total cost and litres in step through FillTotalCost and FillLitres.
 * BtnSave_Clicked validates the fields, saves the record, places it in the history list, and
 * refreshes the economy figures before SlideOut removes the view.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.ViewModels;
using SolroNia.Views.Core;
using SolroNia.Views.Popups;

using static SolroNia.Models.Core.Kore;
using static SolroNia.Models.Core.Time;

using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace SolroNia.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class HistoryEditor : ContentView
	{
		/// <summary>
		/// Set only when an animation finishes; Current_SizeChanged uses it to keep the panel
		/// either on screen at 0 or parked just below the page.
		/// </summary>
		bool isOpen;
		/// <summary>
		/// Points to the newest editor; SlideOut clears it as soon as closing starts, not when the
		/// animation ends.
		/// </summary>
		public static HistoryEditor Current;

		public HistoryEditor (History h)
		{
			InitializeComponent();
			Current = this;

			// Add placeholders
			EntLitres.Placeholder		= "Eg. " + (62.5).ToString("N2");
			EntCentsPerLitre.Placeholder= "Eg. " + (132.9).ToString("N2");
			EntTotalCost.Placeholder	= "Eg. " + (83).ToString("N2");

			// Load existing History
			if (h != null)
			{
				// An edit binds the existing History, so BtnSave_Clicked changes that same object
				// in place and HasEdited compares the fields against it.
				this.BindingContext = h;
			}

			// Defaults / Data
			else
			{
				EntBrand.Text = "Other";
				// NowDay is parsed as a yyyyMMdd number and shown as "d MMM yyyy", the same text
				// shape that BtnDate_Clicked and BtnSave_Clicked split on spaces.
				EntDate.Text = DateTime.ParseExact(NowDay.ToString(), "yyyyMMdd", CultureInfo.InvariantCulture).ToString("d MMM yyyy");
				EntFuelType.Text = FuelType.Get(FuelType.selected).name;
				EntFullTank.Text = "Yes";
			}

			LblTitle.Text = (h == null ? "Add" : "Edit") + " " + "Fuel Purchase" ;

			// The first history entry is shown as the hint because BtnSave_Clicked keeps the list
			// ordered by falling odometer.
			if (Logbook.Current != null)
				if (Logbook.Current.CurrentCarVM != null)
					if (Logbook.Current.CurrentCarVM.history != null)
						if (Logbook.Current.CurrentCarVM.history.Count > 0)
							EntOdometer.Placeholder = "Last Odo: " + Logbook.Current.CurrentCarVM.history[0].odometer;



			// Size the frame
			MainPage.Current.SizeChanged += Current_SizeChanged;
			// Calling the handler directly applies the first sizing; because isOpen is still
			// false, the panel starts off screen at page height + 10.
			Current_SizeChanged(MainPage.Current, null);

			// Set initial ImgShadow orientation
			ImgShadow.VerticalOptions = Logbook.Current.isOpen ? LayoutOptions.End	: LayoutOptions.Fill;
			// With the logbook open, the shadow is pinned to the bottom at 64 high; otherwise it
			// fills with zero height.
			ImgShadow.HeightRequest =   Logbook.Current.isOpen ? 64 				: 0;

			// Reveal nav bar
			TaskEx.DelayRun(100, () => 
			{
				// Animation
				SlideIn();
			});
		}

		void Current_SizeChanged (object sender, System.EventArgs e)
		{
			MainPage mainpage = sender as MainPage;

			if (mainpage != null)
			{
				// Safe Zone Area
				GrdMain.RowDefinitions [0].Height = new GridLength(46 + Display.GetSafeZone ().Top);
			
				// Size
				double w = mainpage.Width; 

				// Narrow screen: full width
				if (w <= 430) {
					// At or below 430 the panel takes the full page width; the Min only repeats
					// that cap.
					this.WidthRequest = Math.Min (w, 430);
				} 

				else
				{
					// Min 340, Max 45% Width, capped at 430
					this.WidthRequest = Math.Max (340, Math.Min (w * 0.45, 430));
				}

				// Recomputed on every resize so that a closed panel stays just past the new bottom
				// edge.
				this.TranslationY = isOpen ? 0 : mainpage.Height + 10;

				// Example: a width of 360 gives 120, and 430 gives about 143.3, so labels get at
				// least 120.
				double placeholderWidth = Math.Max (120, this.WidthRequest / 3);

				EntDate.HeaderMargin = placeholderWidth;
				EntBrand.HeaderMargin = placeholderWidth;
				EntLocation.HeaderMargin = placeholderWidth;
				EntFuelType.HeaderMargin = placeholderWidth;
				EntOdometer.HeaderMargin = placeholderWidth;
				EntLitres.HeaderMargin = placeholderWidth;
				EntCentsPerLitre.HeaderMargin = placeholderWidth;
				EntDiscount.HeaderMargin = placeholderWidth;
				EntTotalCost.HeaderMargin = placeholderWidth;
				EntFullTank.HeaderMargin = placeholderWidth;
			}
		}


		// Actions
		public void SlideIn ()
		{
			// GrdMain.IsEnabled acts as a busy flag: it is false while either animation runs, so
			// repeated calls are ignored until the completion callback turns it back on.
			if (GrdMain.IsEnabled)
			{
				this.IsVisible = true;
				GrdMain.IsEnabled = false;

				MyAnimation.Animate (this, "Show", x => this.TranslationY = x, this.TranslationY, 0, 250, Easing.SinOut, () => 
				{
					this.isOpen = true;
					GrdMain.IsEnabled = true;
				}, null);
			}
		}

		public void SlideOut ()
		{
			if (GrdMain.IsEnabled)
			{
				// Cleared before the animation so that other code stops treating this editor as
				// the live one while it closes.
				Current = null;
				GrdMain.IsEnabled = false;

				// Animation
				MyAnimation.Animate (this, "Hide", x => this.TranslationY = x, this.TranslationY, MainPage.Current.Height + 10, 250, Easing.SinIn, () => 
				{
					this.isOpen = false;
					this.IsVisible = false;
					GrdMain.IsEnabled = true;

					this.BindingContext = null;

					// Unsubscribing before removal stops later page resizes from reaching a
					// discarded view.
					MainPage.Current.SizeChanged -= Current_SizeChanged;
					MainPage.Current?.RemoveView (this);
				},
				null);
			}
		}

		public void PrefillWith (Price p)
		{
			Site s = StationList.GetSiteWithID (p.station);

			// An unknown station falls back to brand "Other" and an empty location; a price of
			// zero or less leaves cents per litre blank.
			EntBrand.Text = s?.getBrand ?? "Other";
			EntLocation.Text = s?.city ?? "";
			EntFuelType.Text = FuelType.Get (p.fuel).name;
			EntCentsPerLitre.Text = p.price > 0 ? p.getPrice : "";
		}


		// UI
		void BtnClose_Clicked (object sender, System.EventArgs e)
		{
			BtnCancel_Clicked (null, null);
		}

		void BtnDate_Clicked (object sender, System.EventArgs e)
		{
			int date = 0;
			// The date text must have three space-separated parts, day, month name and year; the
			// month is matched to Months without regard to case.
			string[] raw = EntDate.Text.Split (' ');
			int day, year;

			if (int.TryParse (raw[0], out day) && int.TryParse (raw[2], out year) && raw[1].Length > 0)
			{
				date += day;
				date += year * 10000;

				for (int m = 0; m < Months.Length; m++)
				{
					if (Months[m].ToLower() == raw[1].ToLower())
					{
						// The value is built as yyyyMMdd, so day 5 with the month at index 2 adds
						// 305 to year × 10000.
						date += (m + 1) * 100;
						break;
					}
				}
			}

			// The threshold needs a year of at least 2000 with a non-zero day; text that cannot be
			// parsed leaves 0, and no picker opens.
			if (date > 20000000)
			{
				MainPage.Current?.AddPopup (new DatePickerView  (date, (i) => 
				{
					// A non-positive result leaves the date unchanged.
					if (i > 0)
					{
						EntDate.Text = DateTime.ParseExact (i.ToString(), "yyyyMMdd", CultureInfo.InvariantCulture).ToString ("d MMM yyyy");
					}
				}
				), 300);
			}
		}

		void BtnFullTank_Clicked (object sender, System.EventArgs e)
		{
			EntFullTank.Text = (EntFullTank.Text == "Yes" ? "No" : "Yes");
		}

		void BtnBrand_Clicked (object sender, System.EventArgs e)
		{
			// An id of 100 preselects position 0; any other brand id is used directly as the list
			// position.
			MainPage.Current.AddPopup (new ListPopup 
			(
				"Choose Brand", "", 
				FuelBrand.GetListAsString(), 

				FuelBrand.GetBrandFromName (EntBrand.Text).id == 100 ? 0 : FuelBrand.GetBrandFromName (EntBrand.Text).id,

				(i, o) => 
				{
					// A negative index means nothing was chosen.
					if (i >= 0)
						EntBrand.Text = (o as ListPopup.ListItem).Name;
				}
			), -1);
		}

		void BtnFuelType_Clicked (object sender, System.EventArgs e)
		{
			MainPage.Current.AddPopup (new ListPopup 
			(
				"Choose Fuel Type", "", 
				FuelType.GetOrderedListAsStrings(), 
				FuelType.GetPositionInOrderedList (FuelType.GetTypeFromName (EntFuelType.Text).id),
				(i, o) => 
				{
					if (i >= 0)
						EntFuelType.Text = (o as ListPopup.ListItem).Name;
				}
			), -1);
		}

		void BtnCancel_Clicked (object sender, System.EventArgs e)
		{
			// The confirmation only appears when HasEdited reports a change; option 1 ("Yes")
			// closes the editor without saving.
			if (HasEdited())
			{
				MainPage.Current.AddPopup (new QuestionPopup ("Cancel", "Cancel without saving?", "Back", "Yes", null,
					i => 
					{
						if (i == 1)
						{
							SlideOut();
						}
					}
				), -1);
			}
			else
			{
				SlideOut();
			}
		}

		/// <summary>
		/// A new entry has no BindingContext, so it always counts as unedited; numeric fields only
		/// count as changed when their text parses and differs.
		/// </summary>
		bool HasEdited ()
		{
			if (this.BindingContext != null)
			{
				History h = this.BindingContext as History;

				if (h != null)
				{
					if (EntDate.Text != h.getDate) return true;
					if (EntLocation.Text != h.location) return true;
					if (EntBrand.Text != h.getBrand) return true;
					if (EntFuelType.Text != h.getFuelType) return true;

					double odo;
					if (double.TryParse (EntOdometer.Text, out odo))
						if (odo != h.odometer) return true;

					double litres;
					if (double.TryParse (EntLitres.Text, out litres))
						if (litres != h.litres) return true;

					double cpl;
					if (double.TryParse (EntCentsPerLitre.Text, out cpl))
						if (cpl != h.cpl) return true;

					int discount;
					if (int.TryParse (EntDiscount.Text, out discount))
						if (discount != h.discount) return true;

					double total;
					if (double.TryParse (EntTotalCost.Text, out total))
						if (total != h.cost) return true;

					if (EntFullTank.Text != h.getIsFull) return true;
				}
			}

			return false;
		}

		void BtnSave_Clicked (object sender, System.EventArgs e)
		{
			// A new record gets id 0 and the current car's id; the saved id comes from
			// Database.SaveHistory.
			History h;
			if (this.BindingContext != null)
			{
				h = this.BindingContext as History;
			}
			else
			{
				h = new History()
				{
					id = 0,
					car_id = Logbook.Current.CurrentCar.id,
				};
			}

			// Time
			int time = 0;
			string[] raw = EntDate.Text.Split (' ');
			int day, year;

			if (int.TryParse (raw[0], out day) && int.TryParse (raw[2], out year) && raw[1].Length > 0)
			{
				time += day;
				time += year * 10000;

				for (int m = 0; m < Months.Length; m++)
				{
					if (Months[m].ToLower() == raw[1].ToLower())
					{
						time += (m + 1) * 100;
						break;
					}
				}
			}

			// Uses the same parsing as BtnDate_Clicked; a date that cannot be parsed leaves h.time
			// unchanged.
			if (time > 20000000)
				h.time = time;

			// Brand ID
			h.brand = FuelBrand.GetBrandFromName (EntBrand.Text).id;

			// Location
			h.location = EntLocation.Text;

			// Fuel ID
			h.fuel = FuelType.GetTypeFromName (EntFuelType.Text).id;

			// Odometer
			double odo;
			// Odometer, litres, cents per litre and total are required: the first one that fails
			// shows an error and returns, leaving the editor open.
			if (double.TryParse (EntOdometer.Text, out odo)) h.odometer = odo;
			else { EntOdometer.ShowError ("Required!"); return; }

			// Litres
			double litres;
			// Commas become dots so that either decimal separator parses under cultureInfo.
			if (double.TryParse (EntLitres.Text.Replace(',', '.'), NumberStyles.Any, cultureInfo, out litres)) h.litres = litres;
			else { EntLitres.ShowError ("Required!"); return; }

			// Cents per Litre
			double cpl;
			if (double.TryParse (EntCentsPerLitre.Text.Replace(',', '.'), NumberStyles.Any, cultureInfo, out cpl)) h.cpl = cpl;
			else { EntCentsPerLitre.ShowError ("Required!"); return; }

			// Discount
			int discount;
			// The discount is optional; text that cannot be parsed keeps the record's earlier
			// value.
			if (int.TryParse (EntDiscount.Text.Replace(',', '.'), NumberStyles.Any, cultureInfo, out discount)) h.discount = discount;

			// Total Cost
			if (string.IsNullOrWhiteSpace (EntTotalCost.Text)) FillTotalCost ();
			double total;
			if (double.TryParse (EntTotalCost.Text.Replace(',', '.'), NumberStyles.Any, cultureInfo, out total)) h.cost = total;
			else { EntTotalCost.ShowError ("Required!"); return; }

			// Is Full
			h.full = EntFullTank.Text == "Yes";

			// Save
			Database.SaveHistory (h);

			// Remove before add
			if (Logbook.Current.CurrentCarVM.history.Contains (h))
			{
				// Removing first keeps an edited record from appearing twice once it is reinserted
				// by odometer.
				Logbook.Current.CurrentCarVM.history.Remove (h);
			}

			bool refreshDate = true;

			// Display
			bool added = false;
			// The list stays in falling odometer order: the record goes before the first entry
			// with a lower odometer. Example: with 500, 400, 300, a reading of 450 goes to index
			// 1.
			for (int i = 0; i < Logbook.Current.CurrentCarVM.history.Count; i++)
			{
				if (Logbook.Current.CurrentCarVM.history[i].odometer < h.odometer) // fill should be calculated using consecutive mileage
				{
					// The logbook date filter is read from Preferences; a record outside that
					// range is not shown, and the user is offered a reload of the car with the
					// filter reset.
					if (h.time >= Preferences.Get("logbookDateStart", int.MinValue) && h.time <= Preferences.Get("logbookDateEnd", int.MaxValue))
					{
						Logbook.Current?.CurrentCarVM?.history?.Insert (i, h);
					}
					else
					{
						MainPage.Current.AddPopup (new QuestionPopup ("Uh oh!", "This entry falls outside of the current date range.\nWould you like to reset the date range filter?", "No", "Yes", "",
							(b) => 
							{
								if (b == 1)
								{
									Logbook.Current.LoadCar (Logbook.Current.CurrentCar, true);
								}
							}
						), -1);
						// Scrolling and recalculation are skipped because the record is not in the
						// displayed list.
						refreshDate = false;
					}

					added = true;
					break;
				}
			}

			// When no entry has a lower odometer, the record goes at the end.
			if (!added)
			{
				if (h.time >= Preferences.Get("logbookDateStart", int.MinValue) && h.time <= Preferences.Get("logbookDateEnd", int.MaxValue))
				{
					Logbook.Current?.CurrentCarVM?.history?.Add (h);
				}
				else
				{
					MainPage.Current.AddPopup (new QuestionPopup ("Uh oh!", "This entry falls outside of the current date range.\nWould you like to reset the date range filter?", "No", "Yes", "",
						(b) => 
						{
							if (b == 1)
							{
								Logbook.Current.LoadCar (Logbook.Current.CurrentCar, true);
							}
						}
					), -1);
					refreshDate = false;
				}
			}

			// Each refresh step is wrapped separately, so one failure is reported without stopping
			// the steps after it.
			if (refreshDate)
			{
				// Show last added
				try { Logbook.Current?.ScrollToHistory (h);	}
				catch (Exception er) { Task.Run (() => { return Downloader.Get (url + "crash.php?ver=" + Ver + "&station=123&price=123&exception=" + UrlEncode ("HE 304: " + er.ToString()));	});	}

				// Update running average
				try { Logbook.Current?.CalculateEconomy (Logbook.Current.CurrentCarVM.history); }
				catch (Exception er) { Task.Run (() => { return Downloader.Get (url + "crash.php?ver=" + Ver + "&station=123&price=123&exception=" + UrlEncode ("HE 309: " + er.ToString ())); }); }

				// Update history distance between values
				try { Logbook.Current?.CalculateDistanceBetween (Logbook.Current.CurrentCarVM.history); }
				catch (Exception er) { Task.Run (() => { return Downloader.Get (url + "crash.php?ver=" + Ver + "&station=123&price=123&exception=" + UrlEncode ("HE 314: " + er.ToString ())); }); }

				// Update data
				try { Logbook.Current?.CurrentCarVM.UpdateEconomy (); }
				catch (Exception er) { Task.Run (() => { return Downloader.Get (url + "crash.php?ver=" + Ver + "&station=123&price=123&exception=" + UrlEncode ("HE 319: " + er.ToString ())); }); }
			}

			// Animation
			SlideOut();
		}

		void EntryWithoutDecimal_TextChanged (object sender, TextChangedEventArgs e)
		{
			if (!string.IsNullOrWhiteSpace (e.NewTextValue))
			{
				// Any character that is not a digit puts the previous text back.
				if (Regex.IsMatch (e.NewTextValue, "[^0-9]"))
				{
					(sender as Entry).Text = e.OldTextValue;
				}
			}

			// A change to the discount recomputes the total.
			if (sender == EntDiscount.GetEntry())
			{
				FillTotalCost ();
			}
		}

		void EntryWithDecimal_TextChanged (object sender, TextChangedEventArgs e)
		{
			if (!string.IsNullOrWhiteSpace (e.NewTextValue))
			{
				string s = e.NewTextValue;

				// Each check puts the previous text back: a character other than a digit, comma or
				// dot; a leading separator; or more than one separator in total.
				if (Regex.IsMatch (s, "[^0-9.,]"))
				{
					(sender as Entry).Text = e.OldTextValue;
				}

				if (s.StartsWith (",") || s.StartsWith ("."))
				{
					(sender as Entry).Text = e.OldTextValue;
				}

				if (s.Length - s.Replace (",", "").Replace (".", "").Length > 1)
				{
					(sender as Entry).Text = e.OldTextValue;
				}
			}

			// The odometer is checked here but takes no part in the cost calculation.
			if (sender == EntOdometer.GetEntry())
				return;

			// Editing the total works out litres; editing litres or price works out the total.
			if (sender == EntTotalCost.GetEntry())
			{
				FillLitres ();
			}
			else
			{
				FillTotalCost ();
			}
		}

		void FillTotalCost ()
		{
			double litres; double.TryParse (EntLitres.Text.Replace (',', '.'), NumberStyles.Any, cultureInfo, out litres);

			double price; double.TryParse (EntCentsPerLitre.Text.Replace (',', '.'), NumberStyles.Any, cultureInfo, out price);

			double discount; double.TryParse (EntDiscount.Text.Replace (',', '.'), NumberStyles.Any, cultureInfo, out discount);

			// Nothing is written until litres and price are both non-zero, so a partly filled form
			// keeps its total.
			if (litres == 0 || price == 0)
				return;

			// The handler is detached while writing, so the new total does not call FillLitres and
			// start a feedback loop.
			EntTotalCost.TextChanged -= EntryWithDecimal_TextChanged;
			// Price and discount are in cents, so the cents are cut to a whole number and then
			// scaled: 62.5 L × (132.9 − 4) = 8056.25, giving 8056 and then "80.56".
			EntTotalCost.Text = ((int)(litres * (price - discount)) * 0.01f).ToString ("F2", CultureInfo.CurrentCulture);
			EntTotalCost.TextChanged += EntryWithDecimal_TextChanged;
		}

		void FillLitres ()
		{
			double tot; double.TryParse (EntTotalCost.Text.Replace (',', '.'), NumberStyles.Any, cultureInfo, out tot);

			double price; double.TryParse (EntCentsPerLitre.Text.Replace (',', '.'), NumberStyles.Any, cultureInfo, out price);

			double discount; double.TryParse (EntDiscount.Text.Replace (',', '.'), NumberStyles.Any, cultureInfo, out discount);

			if (tot == 0 || price == 0)
				return;

			EntLitres.TextChanged -= EntryWithDecimal_TextChanged;
			// This is the reverse of the total calculation, cut to two decimals: 80.56 / 128.9 ×
			// 10000 = 6249.8, giving 6249 / 100 = "62.49".
			EntLitres.Text = ((int)((tot / (price - discount)) * 10000) / 100f).ToString ("F2", CultureInfo.CurrentCulture);
			EntLitres.TextChanged += EntryWithDecimal_TextChanged;
		}
	}
}
