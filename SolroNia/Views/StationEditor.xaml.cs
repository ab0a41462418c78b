/*
 * Edits an existing fuel station, or creates a new one, in a panel that slides up over the map.
 * The constructor copies the given site into a working Site held in BindingContext and builds
 * tappable flag images. SlideIn then shows that site's pin alone on the map. The entry and popup
 * handlers write straight into the working Site, and HasChanges compares it field by field with
 * oldStation. Saving copies the working values onto oldStation, stores it through Database and
 * starts an upload. A full SlideOut unhooks the size handlers, clears the map pins and removes the
 * view. New stations start in AddNewStation, which finds a location and then builds a blank Site.
 */
using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.Models.Map;
using SolroNia.Views.Core;
using SolroNia.Views.Map;
using SolroNia.Views.Popups;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Location = SolroNia.Models.Location;

namespace SolroNia.Views {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class StationEditor : ContentView {
		/// <summary>
		/// Set in SlideIn and cleared on a full close, so it refers to the editor that is showing.
		/// </summary>
		public static StationEditor Current = null;
		public bool isOpen = false;
		/// <summary>
		/// The site passed to the constructor, left untouched while editing. It is null for a new
		/// station, so HasChanges reports true and saving creates a Site for it.
		/// </summary>
		private Site oldStation = null;
		private CustomMapPin pin;
		/// <summary>
		/// One image per SiteFlags entry. The file name ends in L1.png when the flag is on and
		/// L0.png when it is off, and Flag_Tapped reads that suffix back as the state.
		/// </summary>
		private List<Image> imgFlags = new List<Image>();
		/// <summary>
		/// Set by the loading popups' cancel callbacks and checked after each await.
		/// </summary>
		private bool cancelled = false;
		/// <summary>
		/// Remembers whether the station list was open before a pin drag, so the drag callback can
		/// show it again.
		/// </summary>
		private bool stationListOpen = false;

		public StationEditor(Site station) {
			InitializeComponent();
			EntBrand.StrokeMargin = new Thickness(0, Display.OnePx, 0, 0);
			EntAddress.StrokeMargin = new Thickness(0);
			EntState.StrokeMargin = new Thickness(0);

			if(station != null) {
				oldStation = station;
				// Working copy. Math.Abs and then negation always give a non-positive id: 42 and
				// -42 both become -42. BtnSave_Clicked later passes this id to
				// Database.UpdateSiteWithNewId.
				BindingContext = new Site() { id = 0 - Math.Abs(station.id), brand = station.brand, name = station.name, lat = station.lat, lng = station.lng, flags = station.flags, address = station.address, city = station.city, state = station.state, postcode = station.postcode, phone = station.phone, price = station.price, priceTime = station.priceTime, priceSource = station.priceSource, usertime = station.usertime };
				pin = new CustomMapPin(BindingContext as Site);
			}

			// Starts just below the bottom of the page; SlideIn animates TranslationY to 0.
			GrdMain.TranslationY = MainPage.Current.Height + 10;

			StationDetails.Current.SizeChanged += StationDetails_SizeChanged;
			// Called once straight away so the current sizes apply before any resize happens.
			StationDetails_SizeChanged(StationDetails.Current, null);

			MainPage.Current.SizeChanged += MainPage_SizeChanged;
			MainPage_SizeChanged(MainPage.Current, null);

			// Get station flags
			bool[] flagsArray = (BindingContext != null && BindingContext as Site != null) ? new bool[] { (BindingContext as Site).flag_24hour, (BindingContext as Site).flag_atm, (BindingContext as Site).flag_toilet, (BindingContext as Site).flag_shower, (BindingContext as Site).flag_hflow, (BindingContext as Site).flag_gas, (BindingContext as Site).flag_carwash, (BindingContext as Site).flag_rigid, (BindingContext as Site).flag_tstop, (BindingContext as Site).flag_discounts } : new bool[10];

			// Brand 100 is the value used for list entry 0 in the brand picker and for new sites.
			// Only such sites get a free-text name.
			EntName.IsEnabled = (BindingContext != null && BindingContext as Site != null) ? ((BindingContext as Site).brand == 100) : false;

			// Lays the flags out six per row. For example, index 7 goes to column 1, row 1.
			for(int i = 0; i < SiteFlags.image.Length; i++) {
				imgFlags.Add(new Image { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Aspect = Aspect.AspectFit});
				imgFlags[i].Source = flagsArray[i] ? SiteFlags.image[i] + "L1.png" : SiteFlags.image[i] + "L0.png";
				imgFlags[i].SizeChanged += ImgFlag_SizeChanged;
				Grid.SetColumn(imgFlags[i], (i < 6) ? i : (i - 6));
				Grid.SetRow(imgFlags[i], i / 6);
				GrdFlags.Children.Add(imgFlags[i]);

				var tapGestureRecognizer = new TapGestureRecognizer();
				// The index reaches Flag_Tapped as TappedEventArgs.Parameter.
				tapGestureRecognizer.CommandParameter = i;
				tapGestureRecognizer.Tapped += Flag_Tapped;
				imgFlags[i].GestureRecognizers.Add(tapGestureRecognizer);
			}
			// The text may still be null here, so it is set to empty before Trim is called.
			if (EntPhone.Text == null)
				EntPhone.Text = "";
			EntPhone.Text = EntPhone.Text.Trim();
			// SlideIn does nothing while BindingContext holds no Site. With no station passed in,
			// the panel stays hidden until AddNewSiteAtAsync binds a site and calls SlideIn.
			TaskEx.DelayRun(100, () => {
				SlideIn();
			});
		}

		private void MainPage_SizeChanged(object sender, EventArgs e) {
			// iOS only: pads the grid by the safe-area insets. The background boxes get matching
			// negative margins so they still reach the screen edges. The blue bar grows by the top
			// inset above its 46 height.
			if(Device.RuntimePlatform == Device.iOS) {
				Thickness safeZone = Display.GetSafeZone();
				GrdMain.Padding = new Thickness(safeZone.Left, safeZone.Top, 0, 0);
				BoxWhite.Margin = BoxBlue.Margin = new Thickness(-safeZone.Left, 0, 0, 0);
				BoxBlue.Margin = new Thickness(-safeZone.Left, -safeZone.Top, 0, 0);
				BoxBlue.HeightRequest = 46 + safeZone.Top;
			}
		}

		private void Flag_Tapped(object sender, EventArgs e) {
			int parameter = (int)((TappedEventArgs)e).Parameter;
			string text = SiteFlags.description[parameter];
			string image = SiteFlags.image[parameter];

			// Toggles on the file suffix. Turning a flag on shows its description and plays a pop
			// animation that scales 1 to 0.6 to 1 over two 100 ms steps.
			if((imgFlags[parameter].Source as FileImageSource).File.EndsWith("L0.png")) {
				imgFlags[parameter].Source = image + "L1.png";
				Toast.Show(MainPage.Current, text, Toast.SHORT);
				imgFlags[parameter].Animate("Pop", (x) => {
					imgFlags[parameter].Scale = x;
				}, 1, 0.6, 100, Easing.SinOut, () => {
					imgFlags[parameter].Animate("Pop", (x) => {
						imgFlags[parameter].Scale = x;
					}, 0.6, 1, 100, Easing.SpringOut);
				});
			} else {
				imgFlags[parameter].Source = image + "L0.png";
				// The off message drops "Has " from the description.
				Toast.Show(MainPage.Current, "Removed " + text.Replace("Has ", ""), Toast.SHORT);
			}

			// Rebuilds the whole bitmask from every image rather than flipping one bit, ORing in
			// SiteFlags.mask for each flag that is on.
			int flagValue = 0;
			for(int i = 0; i < imgFlags.Count; i++) {
				if((imgFlags[i].Source as FileImageSource).File.EndsWith("L1.png"))
					flagValue |= SiteFlags.mask[i];
			}
			if(BindingContext as Site != null) (BindingContext as Site).flags = flagValue;
		}

		/// <summary>
		/// Keeps each flag image square by matching its height to its width.
		/// </summary>
		private void ImgFlag_SizeChanged(object sender, EventArgs e) {
			(sender as Image).HeightRequest = (sender as Image).Width;
		}

		public void AddNewStation() {
			// Choice 0 uses the device location, 1 the centre of the visible map and 2 a typed
			// address. Any other result removes the editor.
			MainPage.Current.AddPopup(new ListPopup("Add new station at...", "", new List<string>() { "My Current Location", "Centre of Current Map", "Lookup Address" }, -1, (int i, object o) => {
				if(i == 0)
					AddAtYourLocation();
				else if(i == 1) {
					AddNewSiteAtAsync(new Location(MyMap.Current.GetVisibleRegion().Center.Latitude, MyMap.Current.GetVisibleRegion().Center.Longitude));
				} else if(i == 2)
					AddNewSiteAtAddress();
				else
					this.RemoveFromParent();
			}));
		}

		private void AddNewSiteAtAddress(string defaultAddress = "") {
			// Button 1 searches; any other button removes the editor.
			MainPage.Current.AddPopup(new InputPopup("Add new station at...", "Enter street address below.", defaultAddress, "", false, 100, null, async (int bt, string t) => {
				if(bt == 1) {   // SEARCH
					cancelled = false;
					LoadingPopup loader = new LoadingPopup("Searching...", "Looking up address:\n" + t, (bool c) => {
						cancelled = c;
					});
					MainPage.Current.AddPopup(loader);

					// Adds " Australia" unless the text already contains it, in any case. For
					// example, "12 Main St" becomes "12 Main St Australia".
					string searchTerm = t + (t.ToLower().Contains("australia") ? "" : " Australia");
					Xamarin.Essentials.Location loc = await Geolocator.GetCoordinatesFromAddressAsync(searchTerm);
					if(loc != null && !cancelled) {
						// Reverse-geocodes the hit to check it. It is accepted only if the country
						// is Australia and the street name is longer than one character; otherwise
						// the input popup reopens with the same text.
						Placemark place = await Geolocator.GetAddressFromCoordinates(loc.Latitude, loc.Longitude);
						loader.Close();
						if(place != null && place.CountryName?.ToLower() == "australia" && place.Thoroughfare?.Length > 1)
							_ = AddNewSiteAtAsync(new Location(loc.Latitude, loc.Longitude), place);
						else
							MainPage.Current.AddPopup(new QuestionPopup("Sorry!", "I was unable to find that address. Please try again.", "Ok", null, null, (int r) => { AddNewSiteAtAddress(t); }));
					} else {
						loader.Close();
						if(cancelled)
							this.RemoveFromParent();
						else
							MainPage.Current.AddPopup(new QuestionPopup("Sorry!", "I was unable to find that address. Please try again.", "Ok", null, null, (int r) => { AddNewSiteAtAddress(t); }));
					}
				} else
					this.RemoveFromParent();
			}));
		}

		private async void AddAtYourLocation() {
			// A location lookup runs only when none is known yet.
			if(MyLocation.UserLocation == null) {
				LoadingPopup loader = new LoadingPopup("Please Wait...", "Searching for you location.", (bool c) => {
					cancelled = c;
				});
				MainPage.Current.AddPopup(loader);
				await MyLocation.FindMyLocationAsync(false, true, true);
				loader.Close();
			}

			// A cancelled search closes the editor. A failed search explains the problem and
			// slides out.
			if(cancelled)
				this.RemoveFromParent();
			else if(MyLocation.UserLocation == null)
				MainPage.Current.AddPopup(new QuestionPopup("Uh oh!", "Unable to find your location. Please check your device's location settings and try again.", "OK", null, null, (int i) => {
					SlideOut(true, false);
				}));
			else
				AddNewSiteAtAsync(MyLocation.UserLocation);
		}

		private async Task AddNewSiteAtAsync(Location loc, Placemark place = null) {
			// Without a placemark, the address is looked up from the coordinates. If that fails,
			// place stays null and the address fields start blank.
			if(place == null && loc != null) {
				cancelled = false;
				LoadingPopup loader = new LoadingPopup("Searching...", "Looking up address.", (bool b) => {
					cancelled = b;
				});
				MainPage.Current.AddPopup(loader);
				if(!cancelled) {
					Placemark newPlace = await Geolocator.GetAddressFromCoordinates(loc.lat, loc.lng);
					loader.Close();
					if(newPlace != null)
						place = newPlace;
				}
				loader.Close();
				// Cancelling the lookup removes the editor before any site is built.
				if(cancelled) {
					this.RemoveFromParent();
					return;
				}
			}

			// Builds the site and updates the UI on the main thread, after the awaits above.
			Device.BeginInvokeOnMainThread(() => {
				// The address joins the street number and the street. For example, "12" and "Main
				// St" give "12 Main St", and a blank number gives just "Main St". With no place,
				// city is empty and state and postcode are 0.
				BindingContext = new Site { id = Database.GetNewId(), brand = 100, name = "", lat = loc.lat, lng = loc.lng, flags = 0, address = place == null ? "" : (string.IsNullOrWhiteSpace(place.SubThoroughfare) ? "" : place.SubThoroughfare + " ") + place.Thoroughfare, city = place == null ? "" : place.Locality, state = place == null ? 0 : State.GetFromName(place.AdminArea).id, postcode = place == null ? 0 : place.PostalCode.StringToInt(), phone = "", price = 0, priceTime = 0, priceSource = 1, usertime = Time.UtcNow() };
				LblTitle.Text = "New Site";
				EntName.IsEnabled = true;
				EntName.Text = (BindingContext as Site).getTitle;
				pin = new CustomMapPin(BindingContext as Site);

				SlideIn();
				MyMap.Current.MoveMapTo(loc);
			});
		}

		/// <summary>
		/// The panel width follows StationDetails, minus the left safe-area inset.
		/// </summary>
		private void StationDetails_SizeChanged(object sender, EventArgs e) {
			GrdMain.WidthRequest = StationDetails.Current.WidthRequest - Display.GetSafeZone().Left;

			double hMargin = 110;
			// Header width is at least 110, or a third of the panel width. For example, width 450
			// gives 150.
			hMargin = Math.Max(hMargin, GrdMain.WidthRequest / 3);
			EntBrand.HeaderMargin = hMargin;
			EntName.HeaderMargin = hMargin;
			EntPhone.HeaderMargin = hMargin;
			EntAddress.HeaderMargin = hMargin;
			EntCity.HeaderMargin = hMargin;
			EntState.HeaderMargin = hMargin;
			EntPostcode.HeaderMargin = hMargin;
		}

		public void SlideIn(bool firstOpen = true) {
			// Runs only when a Site is bound and the grid is enabled. The grid stays disabled
			// during the animation, so repeat calls in that time are ignored.
			if(GrdMain.IsEnabled && BindingContext as Site != null) {
				if(Logbook.Current != null && Logbook.Current.isOpen)
					Logbook.Current.SlideOut();

				// firstOpen is false when coming back from a pin drag, whose callback puts the pin
				// on the map itself.
				if(firstOpen) {
					MyMap.Current.RemoveAllMapPins();
					MyMap.Current.deletedPins.Remove(pin);

					MyMap.Current.AddMapPin(pin);
				}

				IsVisible = true;
				GrdMain.IsEnabled = false;
				Current = this;
				// A 250 ms animation fades the background alpha from 0 up to BackFaded's alpha and
				// slides the grid to 0. isOpen is set, and input re-enabled, only at the end.
				this.Animate("Show", (x) => {
					this.BackgroundColor = Color.FromRgba(FuelColor.BackFaded.R, FuelColor.BackFaded.G, FuelColor.BackFaded.B, MathEx.Lerp(0, FuelColor.BackFaded.A, x));
					GrdMain.TranslationY = GrdMain.TranslationY.Lerp(0, x);
				}, 0, 1, 250, Easing.SinOut, () => {
					isOpen = true;
					GrdMain.IsEnabled = true;
					MyMap.Current?.SetZoomInButtonsMargin();
				});
			}
		}

		/// <summary>
		/// fullClose false only hides the panel, as a pin drag needs. save chooses whether
		/// StationDetails then opens the working Site or oldStation. openDetailsAfter false skips
		/// reopening details.
		/// </summary>
		public void SlideOut(bool fullClose, bool save, bool openDetailsAfter = true) {
			if(GrdMain.IsEnabled) {
				GrdMain.IsEnabled = false;
				this.Animate("Hide", (x) => {
					BackgroundColor = Color.FromRgba(FuelColor.BackFaded.R, FuelColor.BackFaded.G, FuelColor.BackFaded.B, MathEx.Lerp(FuelColor.BackFaded.A, 0, x));
					// Slides back to the off-screen position set in the constructor.
					GrdMain.TranslationY = MathEx.Lerp(0, MainPage.Current.Height + 10, x);
				}, 0, 1, 250, Easing.SinIn, () => {
					isOpen = false;
					IsVisible = false;
					GrdMain.IsEnabled = true;

					if(fullClose) {
						if(openDetailsAfter) {
							if(save) {
								Site saveSite = BindingContext as Site;
								if(saveSite != null)
									StationDetails.Current.OpenStation(saveSite, save);
							} else
								StationDetails.Current.OpenStation(oldStation, save);

							// Leaves room on the left of the map for the details panel unless it
							// fills the screen.
							if(!StationDetails.Current.IsFullScreen()) MyMap.Current?.SetPadding(new Thickness(StationDetails.Current.Width - Display.GetSafeZone().Left, 0, 0, 0));
						}
						if(!StationList.Current.isOpen) MyMap.Current.SetPadding(new Thickness(0));
						// Tears down: clears the binding and unhooks the size handlers so this
						// view no longer gets their events. It then removes the view and its pins
						// and refreshes the map.
						BindingContext = null;
						Current = null;
						StationDetails.Current.SizeChanged -= StationDetails_SizeChanged;
						MainPage.Current.SizeChanged -= MainPage_SizeChanged;
						this.RemoveFromParent();
						MyMap.Current?.SetZoomInButtonsMargin();
						MyMap.Current.RemoveAllMapPins();
						MyMap.Current.deletedPins.Remove(pin);
						MyMap.Current.UpdateMap(true);
					}
				});
			}
		}

		private void BtnSave_Clicked(object sender, EventArgs e) {
			// Checks every field before returning, so each bad field shows its own message. The
			// name is required. The address needs 6 or more characters and the city 3 or more, so
			// "Ab" is TOO SHORT. Emoji are rejected in all four fields.
			bool error = false;
			if(string.IsNullOrWhiteSpace(EntName.Text)) {
				EntName.ShowError("REQUIRED");
				error = true;
			} else if(EntName.Text.ContainsEmoji()) {
				EntName.ShowError("ERROR");
				error = true;
			}
			if(string.IsNullOrWhiteSpace(EntAddress.Text)) {
				EntAddress.ShowError("REQUIRED");
				error = true;
			} else if(EntAddress.Text.Length < 6) {
				EntAddress.ShowError("TOO SHORT");
				error = true;
			} else if(EntAddress.Text.ContainsEmoji()) {
				EntAddress.ShowError("ERROR");
				error = true;
			}
			if(string.IsNullOrWhiteSpace(EntCity.Text)) {
				EntCity.ShowError("REQUIRED");
				error = true;
			} else if(EntCity.Text.Length < 3) {
				EntCity.ShowError("TOO SHORT");
				error = true;
			} else if(EntCity.Text.ContainsEmoji()) {
				EntCity.ShowError("ERROR");
				error = true;
			}
			// EntPhone.Text is non-null here because the constructor set it to at least an empty
			// string.
			if(EntPhone.Text.ContainsEmoji()) {
				EntPhone.ShowError("ERROR");
				error = true;
			}

			if(error) {
				// Scrolls to the top so the error messages are in view.
				ScrContent.ScrollToAsync(0, 0, true);
				return;
			}

			if(HasChanges()) {
				Site saveNewSite = BindingContext as Site;
				if(saveNewSite != null) {
					// For a new station, oldStation is created with the working id. The working
					// values are then copied onto it and usertime is stamped with the current
					// time.
					if(oldStation == null) oldStation = new Site() { id = saveNewSite.id };
					oldStation.brand = saveNewSite.brand;
					oldStation.name = saveNewSite.name;
					oldStation.lat = saveNewSite.lat;
					oldStation.lng = saveNewSite.lng;
					oldStation.flags = saveNewSite.flags;
					oldStation.address = saveNewSite.address;
					oldStation.city = saveNewSite.city;
					oldStation.state = saveNewSite.state;
					oldStation.postcode = saveNewSite.postcode;
					oldStation.phone = saveNewSite.phone;
					oldStation.price = saveNewSite.price;
					oldStation.priceTime = saveNewSite.priceTime;
					oldStation.priceSource = saveNewSite.priceSource;
					oldStation.usertime = Time.UtcNow();

					// The stored site is saved under the working id, which is negative for edits
					// of an existing station.
					Database.UpdateSiteWithNewId(oldStation, saveNewSite.id);
					Downloader.UploadOfflineContent();
					StationDetails.Current.OpenStation(oldStation, true);
				}
			} else
				StationDetails.Current.OpenStation(oldStation, true);
			// Details were already opened above, so SlideOut is told not to open them again.
			SlideOut(true, false, false);
		}

		/// <summary>
		/// Closing from outside goes through the same confirm path as the Cancel button.
		/// </summary>
		public void Close() {
			BtnCancel_Clicked(null, null);
		}

		private void BtnCancel_Clicked(object sender, EventArgs e) {
			// With unsaved changes, a popup asks first. Button index 1 ("Yes") clears the binding
			// and closes, and SlideOut then reopens oldStation.
			if(HasChanges())
				MainPage.Current.AddPopup(new QuestionPopup("Cancel", "Cancel without saving?", "Back", "Yes", null, (int i) => {
					if(i == 1) {
						BindingContext = null;
						SlideOut(true, false);
					}
				}));
			else
				SlideOut(true, false);
		}

		private void BtnClose_Clicked(object sender, EventArgs e) {
			BtnCancel_Clicked(null, null);
		}

		private bool HasChanges() {
			// A new station always counts as changed.
			if(oldStation == null)
				return true;

			if(BindingContext as Site != null) {
				if(((BindingContext as Site).brand != oldStation.brand)) return true;
				// The name is compared only for brand 100; other brands' names come from getTitle.
				if((BindingContext as Site).brand == 100 && (BindingContext as Site).name != oldStation.name) return true;
				// Phone numbers are compared without spaces, so "08 1234 5678" equals
				// "0812345678".
				if((BindingContext as Site).phone.Replace(" ", "") != oldStation.phone.Replace(" ", "")) return true;
				if((BindingContext as Site).address != oldStation.address) return true;
				if((BindingContext as Site).city != oldStation.city) return true;
				if((BindingContext as Site).postcode != oldStation.postcode) return true;
				if((BindingContext as Site).state != oldStation.state) return true;
				if((BindingContext as Site).flags != oldStation.flags) return true;
				if((BindingContext as Site).lat != oldStation.lat) return true;
				if((BindingContext as Site).lng != oldStation.lng) return true;
			}
			return false;
		}

		private void BtnBrand_Clicked(object sender, EventArgs e) {
			if(BindingContext is Site site)
				MainPage.Current.AddPopup(new ListPopup("Choose Brand", "", FuelBrand.GetListAsString(), site.brand == 100 ? 0 : site.brand, (int i, object o) => {
					if(i >= 0) {
						site.brand = i == 0 ? 100 : i;
						EntName.IsEnabled = i == 0;
						EntName.Text = site.getTitle;
						MyMap.Current.UpdateAllPins();
					}
				}));
		}

		private void GrdFlags_SizeChanged(object sender, EventArgs e) {
			// Spacing is width / 6 − 55, but never below 5. For example, width 480 gives 25.
			GrdFlags.ColumnSpacing = Math.Max(5, GrdFlags.Width / 6 - 55);
		}

		private void EntPhone_Unfocused(object sender, FocusEventArgs e) {
			// Reformats the phone number through Site.FormatPhone when the field loses focus.
			EntPhone.Text = Site.FormatPhone(EntPhone.Text, false);
		}

		private void BtnState_Clicked(object sender, EventArgs e) {
			if(BindingContext is Site site)
				MainPage.Current.AddPopup(new ListPopup("Choose State", "", State.GetListAsString(), site.state, (int i, object o) => {
					if(i >= 0)
						site.state = i;
				}));
		}

		private void EntName_TextChanged(object sender, TextChangedEventArgs e) {
			if(BindingContext is Site site)
				site.name = e.NewTextValue;
		}

		private void EntCity_TextChanged(object sender, TextChangedEventArgs e) {
			if(BindingContext is Site site) {
				site.city = e.NewTextValue;
				// For branded sites the displayed name comes from getTitle, so it is refreshed
				// when the city changes.
				if(site.brand < 100)
					EntName.Text = site.getTitle;
			}
		}

		private void EntPhone_TextChanged(object sender, TextChangedEventArgs e) {
			if(!string.IsNullOrWhiteSpace(e.NewTextValue)) {
				// Anything other than digits, spaces and parentheses is undone by restoring the
				// previous text. That fires TextChanged again with the old value.
				if(Regex.IsMatch(e.NewTextValue, "[^0-9 ()]")) {
					EntPhone.Text = e.OldTextValue;
					return;
				} else if(BindingContext is Site site)
					site.phone = e.NewTextValue;
			} else if(BindingContext is Site site)
				site.phone = "";
		}

		private void EntAddress_TextChanged(object sender, TextChangedEventArgs e) {
			if(BindingContext is Site site)
				site.address = e.NewTextValue;
		}

		private void EntPostcode_TextChanged(object sender, TextChangedEventArgs e) {
			if(!string.IsNullOrWhiteSpace(e.NewTextValue)) {
				// Postcodes accept digits only; other input restores the previous text.
				if(Regex.IsMatch(e.NewTextValue, "[^0-9]")) {
					EntPostcode.Text = e.OldTextValue;
					return;
				} else {
					EntPostcode.Text = e.NewTextValue;
					if(BindingContext is Site site)
						site.postcode = e.NewTextValue.StringToInt();
				}
			} else if(BindingContext is Site site)
				site.postcode = 0;
		}

		private void BtnMovePin_Clicked(object sender, EventArgs e) {
			// Hides the popup, remembers whether the list was open, slides the panel out without
			// closing it and hides the list and details. The drag callback slides the panel back
			// in. If a new location came back, it updates lat and lng and makes a new pin. It
			// shows the hidden panels again after 250 ms.
			if(BindingContext is Site site) {
				StationPopup.Current?.Hide(false);
				stationListOpen = StationList.Current.isOpen;
				SlideOut(false, false, true);
				// The drag gets both the current location and the original one, which is null for
				// a new station.
				MyMap.Current?.StartDragPin(site.loc, oldStation?.loc, (Location newLocation) => {
					SlideIn(false);
					if(newLocation != null) {
						site.lat = newLocation.lat;
						site.lng = newLocation.lng;
						pin = new CustomMapPin(site);
					}
					TaskEx.DelayRun(250, () => {
						if(stationListOpen)
							StationList.Current.IsVisible = true;
						StationDetails.Current.IsVisible = true;
					});
					MyMap.Current?.AddMapPin(pin);
					MyMap.Current?.MoveMapTo(newLocation == null ? site.loc : newLocation);
				});
				if(StationList.Current.isOpen)
					StationList.Current.IsVisible = false;
				if(StationDetails.Current.isOpen)
					StationDetails.Current.IsVisible = false;
			}
		}
	}
}
