/*
 * Shows one fuel station (a Site set as BindingContext) in a panel that slides up over the map,
 * with its flag icons, a price cell per fuel type and buttons to navigate, call, edit or report.
 * OpenStation binds the station, fills the cells from the local database, slides the panel in and,
 * 250 ms later, asks Downloader for fresh prices, refilling the cells if that succeeds. SlideIn
 * and SlideOut use GrdMain.IsEnabled as a busy lock and set the map's left padding so the map is
 * not hidden under the panel. The panel's width follows MainPage resizes, and the constructor
 * stores itself in the static Current.
 */
using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.Views.Cells;
using SolroNia.Views.Core;
using SolroNia.Views.Map;
using SolroNia.Views.Popups;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SkiaSharp.Views.Forms;
using SkiaSharp;

namespace SolroNia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StationDetails : ContentView
    {
        /// <summary>
        /// Set in the constructor, so it refers to the most recently built instance.
        /// </summary>
        public static StationDetails Current;

        /// <summary>
        /// Becomes true only when the slide-in animation finishes and false only when the slide-out
        /// finishes, so during either animation it still holds the previous state.
        /// </summary>
        public bool isOpen;
        /// <summary>
        /// Holds one cell per entry of FuelType.listInOrder, in the same order; GetFuelPrices
        /// depends on index i meaning the same fuel in both lists.
        /// </summary>
        List<StationDetailsPriceCell> priceCells = new List<StationDetailsPriceCell>();
        /// <summary>
        /// Used as the flag icons' width and height, and as the base of the flag grid spacing (40 +
        /// 7 = 47).
        /// </summary>
        double iconSize = 40;

        public StationDetails()
        {
            InitializeComponent();
            Current = this;
            // Runs the resize handler once right away so the width is set before the first layout;
            // MainPage.Current must already exist.
            MainPage.Current.SizeChanged += Current_SizeChanged;            
            Current_SizeChanged(MainPage.Current, null);
            
            
            TapGestureRecognizer flagtap = new TapGestureRecognizer();
            flagtap.Tapped += Flagtap_Tapped;
            // All icons share one tap recognizer; each icon's StyleId holds its description, which
            // the tap handler shows as a toast.
            Image[] icons = new Image[SiteFlags.image.Length];

            for (int i = 0; i < SiteFlags.image.Length; i++)
            {
                icons[i] = new Image()
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    Source = SiteFlags.image[i] + "0.png",
                    WidthRequest = iconSize,
                    HeightRequest = iconSize,
                    Aspect = Aspect.AspectFit,
                    StyleId = SiteFlags.description[i]
                };
                icons[i].GestureRecognizers.Add(flagtap);
                // Visibility is bound to the property whose name is SiteFlags.image[i], so only
                // the flags the bound station has are shown.
                icons[i].SetBinding(Image.IsVisibleProperty, SiteFlags.image[i]);
                GrdFlags.Children.Add(icons[i]);
            }

            for (int i = 0; i < FuelType.listInOrder.Count; i++)
            {
                StationDetailsPriceCell cell = new StationDetailsPriceCell();
                // Grey separators go before the cells at indices 0, 3 and 7 and one after the last
                // cell; with ten fuel types this groups them as 0–2, 3–6 and 7–9.
                if (i == 0 || i == 3 || i == 7)
                    AddSpacer();
                priceCells.Add(cell);
                StkCells.Children.Add(cell);
            }
            AddSpacer();

            if (Device.RuntimePlatform == Device.UWP)
                ActDownloading.WidthRequest = 50;
        }
        private void AddSpacer()
        {
            BoxView spacer = new BoxView
            {
                VerticalOptions = LayoutOptions.Start,
                HeightRequest = Display.OnePx,
                Color = FuelColor.Grey,
                Margin = new Thickness(0, 0, 0, 15)
            };
            StkCells.Children.Add(spacer);
        }

        private void ScrollContent_Scrolled(object sender, ScrolledEventArgs e)
        {
            // BoxBlue fades in over the first 30 units of scrolling while BoxLine fades out: at
            // ScrollY 0 the opacities are 0 and 0.5, at 15 they are 0.5 and 0, and from 30 on they
            // are 1 and 0.
            BoxBlue.Opacity = Math.Min(1f, e.ScrollY / 30);
            BoxLine.Opacity = Math.Max(0, 0.5f - BoxBlue.Opacity);
        }

        public void UpdatePrice(Price p)
        {
            Site currentStation = BindingContext as Site;
            if (currentStation != null)
            {                
                // Redraws the map pin of the station now shown in the panel.
                MyMap.Current.UpdateMapPin(currentStation);                
            }
            
            foreach (StationDetailsPriceCell cell in priceCells)
            {
                Price price = cell.BindingContext as Price;
                // Cells are matched by fuel only; a cell with no Price bound is never updated
                // here.
                if (price != null && price.fuel == p.fuel)
                {
                    // Clearing the context first makes the binding change fire even when p is the
                    // object already bound.
                    cell.BindingContext = null;
                    cell.BindingContext = p;
                }
            }
        }

        private void Flagtap_Tapped(object sender, EventArgs e)
        {
            if (sender is Image)
                Toast.Show(MainPage.Current, (sender as Image).StyleId, Toast.SHORT);
        }

        private void ContentView_SizeChanged(object sender, EventArgs e)
        {
            StationDetails_BindingContextChanged(null, null);
        }
        private void StationDetails_BindingContextChanged(object sender, EventArgs e)
        {
            // Called both on context changes and on resizes; flag layout needs a positive width.
            if (Width <= 0 || BindingContext == null)
                return;

            Site station = BindingContext as Site;

            if (station == null || GrdFlags.Children.Count == 0)
                return;

            BoxDarkBlue.InvalidateSurface();

            double spacing = iconSize + 7;
            int iconCount = 0, iconWidthIndex = 0;
            // Example: a width of 430 gives (430 − 30) / 47 = 8.5, so 8 icons per row.
            int maxIconsInRow = (int)((Width - 30) / spacing);

            foreach (Image flag in GrdFlags.Children)
            {
                if (flag.IsVisible)
                {
                    // Only visible flags take a slot. The column wraps after maxIconsInRow and the
                    // row is iconCount / maxIconsInRow in integer division; with 8 per row the
                    // ninth visible icon goes to x 0, y 47.
                    AbsoluteLayout.SetLayoutBounds(flag, new Rectangle(iconWidthIndex * spacing, iconCount / maxIconsInRow * spacing, iconSize, iconSize));
                    iconCount++;

                    if (iconWidthIndex == maxIconsInRow - 1)
                    {
                        iconWidthIndex = 0;
                    }
                    else
                    {
                        iconWidthIndex++;
                    }
                }
            }
            // Row 6 is sized to the icon rows plus 21: nine icons at 8 per row gives ceil(1.125) =
            // 2 rows, 2 × 47 + 21 = 115. It collapses to 0 when the station has no flags.
            GrdDetails.RowDefinitions[6].Height = station.hasFlags ? (Math.Ceiling((float)iconCount / maxIconsInRow) * spacing) + 10 + 11 : 0;
        }

        public Site GetStation()
        {
            Site station = BindingContext as Site;
            if (station != null)
                return station;
            else
                return null;
        }

        public void Current_SizeChanged(object sender, EventArgs e)
        {
            // The sender must be the MainPage, since its width is read directly.
            double width = (sender as MainPage).Width;
            Thickness safeZone = Display.GetSafeZone();

            // A window 430 wide or less gets a 430 panel; wider windows get 45% of their width,
            // clamped to 340–430 (800 → 360, 1200 → 430). The left safe-zone inset is added on
            // top.
            WidthRequest = (width <= 430 ? 430 : Math.Max(340, Math.Min(width * 0.45, 430))) + safeZone.Left;

            if (Device.RuntimePlatform == Device.iOS)
            {
                // On iOS the header parts are shifted by the safe-zone insets, and BoxDarkBlue
                // gets a negative margin so it reaches under the notch.
                GrdDetails.Margin = new Thickness(safeZone.Left, safeZone.Top, 0, 0);
                BoxDarkBlue.Margin = new Thickness(-safeZone.Left, safeZone.Top == 0 ? 0 : -safeZone.Top - 10, 0, 0);
                BoxBlue.HeightRequest = 46 + safeZone.Top;
                BtnBack.Margin = new Thickness(safeZone.Left, safeZone.Top, 0, 0);
                BoxLine.Margin = new Thickness(15 + safeZone.Left, safeZone.Top, 92, 0);
                LblTitle.Margin = new Thickness(50 + safeZone.Left, safeZone.Top, 85, 0);
                ImgLogo.Margin = new Thickness(0, 15 + safeZone.Top, 15, 0);
            }
            
            // When the open panel sits beside the map, the map's left padding matches the panel's
            // width without the inset, and the smaller StationPopup is hidden.
            if (isOpen && !IsFullScreen())
            {
                MyMap.Current?.SetPadding(new Thickness(WidthRequest - Display.GetSafeZone().Left, 0, 0, 0));

                if (StationPopup.Current?.isOpen == true)
                    StationPopup.Current?.Hide(false);
            }
            BoxDarkBlue.InvalidateSurface();

            // A closed panel waits 10 units below the bottom of the page, which is also where
            // SlideOut moves it.
            TranslationY = isOpen ? 0 : MainPage.Current.Height + 10;
            LblNavigate.Margin = new Thickness(WidthRequest / 10, 0);
        }
        public bool IsFullScreen()
        {
            // Uses the laid-out Width once it exists, otherwise the requested width.
            return (Width > 0 ? Width : WidthRequest) >= MainPage.Current.Width;
        }
        public void Close()
        {
            Site currentStation = BindingContext as Site;
            // The pin stays selected while StationPopup is open.
            if (currentStation != null && StationPopup.Current.isOpen == false)
            {
                MyMap.Current.GetCustomMapPin(currentStation.id, true)?.Deselect();
            }
            SlideOut();
        }
        public void SlideIn()
        {
            // While GrdMain is disabled an animation is running, so a second SlideIn or SlideOut
            // is ignored until it ends.
            if (GrdMain.IsEnabled == false)
                return;

            IsVisible = true;
            GrdMain.IsEnabled = false;
            ScrollContent.ScrollToAsync(0, 0, false);

            // Width and flag layout are worked out before the slide so the panel arrives already
            // laid out.
            Current_SizeChanged(MainPage.Current, null);
            ContentView_SizeChanged(null, null);

            // After 200 ms the panel slides from its parked position to 0 over 250 ms; the map
            // padding and zoom buttons are adjusted only when it lands.
            TaskEx.DelayRun(200, () =>
            {
                MyAnimation.Animate(this, "Show", (x) =>
                {
                    TranslationY = x;
                }, TranslationY, 0, 250, Easing.SinOut, () =>
                {
                    isOpen = true;
                    GrdMain.IsEnabled = true;

                    if (IsFullScreen() == false)
                    {
                        MyMap.Current?.SetPadding(new Thickness(Width - Display.GetSafeZone().Left, 0, 0, 0));
                    }
                    MyMap.Current?.SetZoomInButtonsMargin();
                });
            });
        }
        public void SlideOut()
        {
            if (GrdMain.IsEnabled == false)
                return;

            GrdMain.IsEnabled = false;

            MyAnimation.Animate(this, "Hide", (x) =>
            {
                TranslationY = x;
            }, TranslationY, MainPage.Current.Height + 10, 250, Easing.SinIn, () =>
            {
                isOpen = false;
                IsVisible = false;
                GrdMain.IsEnabled = true;
                BindingContext = null;

                // Once the panel is gone, a pin still selected on the map reopens the small popup,
                // but only if the station list is closed and no pin is being dragged.
                if (MyMap.Current.currentlySelectedPinId > 0 && StationList.Current.isOpen == false && MyMap.Current.currentlySelectedPinId != 0 && MyMap.Current.isDraggingPin == false)
                {
                    StationPopup.Current.OpenStation(StationList.GetSiteWithID(MyMap.Current.currentlySelectedPinId));
                }
                // The map's left padding returns to the station list's width if the list is open,
                // otherwise to 0.
                MyMap.Current?.SetPadding(new Thickness(StationList.Current.isOpen ? StationList.Current.Width : 0, 0, 0, 0));
                MyMap.Current?.SetZoomInButtonsMargin();
            });
        }
        public void OpenStation(Site s, bool forceRefresh = false)
        {
            // Opening the station already shown does nothing unless forceRefresh is set.
            if (forceRefresh == false && (s == null || BindingContext == s))
                return;

            if (BindingContext == s) //force what happends when you set BindingContext to s so that the prices are refreshed
                StationDetails_BindingContextChanged(null, null);
            else
                BindingContext = s;

            // Cached prices from the database show at once; the download request follows 250 ms
            // later.
            GetFuelPrices(s);            

            if (isOpen == false)
            {                
                SlideIn();
            }
            else
            {
                ScrollContent.ScrollToAsync(0, 0, true);
            }
            TaskEx.DelayRun(250, () => DownloadNewPrices(s));
        }

        private void DownloadNewPrices(Site station)
        {
            long timeNow = Time.UtcNow();
            // A download starts only when the station's updatedPricesTime is earlier than now.
            // While it runs, a green banner with a spinner is shown.
            if (station != null && station.updatedPricesTime < timeNow)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    GrdDownloading.BackgroundColor = FuelColor.Green;
                    LblDownloading.Text = "Getting latest prices...";
                    GrdDownloading.IsVisible = true;
                    ActDownloading.IsVisible = ActDownloading.IsRunning = true;
                });

                // The request runs on a background task. Each callback returns to the main thread
                // and exits if the panel now shows another station, so a late reply cannot
                // overwrite its cells.
                Task.Run(() =>
                {
                    Downloader.GetStationPrices(station, (success) => 
                    {
                        if (success)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                if (BindingContext != station) return;
                                GrdDownloading.IsVisible = false;
                                GetFuelPrices(station);
                            });
                        }
                        else
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                if (BindingContext != station) return;
                                // On failure the banner stays visible, turns red and stops its
                                // spinner.
                                LblDownloading.Text = "No internet connection.";
                                ActDownloading.IsVisible = ActDownloading.IsRunning = false;
                                GrdDownloading.BackgroundColor = FuelColor.Red;
                            });
                        }
                    });
                });
            }
            else
            {
                // No download is needed, so the banner and spinner are hidden.
                GrdDownloading.IsVisible = false;
                ActDownloading.IsVisible = ActDownloading.IsRunning = false;
            }
        }
        public void UpdatePriceCells()
        {
            Site station = BindingContext as Site;
            if (station != null)
                GetFuelPrices(station);
        }
        void GetFuelPrices(Site station)
        {
            if (station != null)
            {
                bool tomorrowPriceFound = false;
                for (int i = 0; i < priceCells.Count; i++)
                {
                    // Today's price is stored under the fuel id and tomorrow's under id + 100; for
                    // example, fuel 2 looks up 102.
                    Price p = Database.GetPriceWhere(station.id, FuelType.listInOrder[i].id);

                    priceCells[i].ResetCell();
                    priceCells[i].BindingContext = p;

                    Price pTomorrow = Database.GetPriceWhere(station.id, FuelType.listInOrder[i].id + 100);
                    // Tomorrow's day number comes from now plus 86400 seconds; a tomorrow price
                    // counts only if its time equals that day.
                    int tomorrowDay = Time.GetDayFromTimeUTC(Time.UtcNow() + 86400);
                    if (pTomorrow != null && pTomorrow.time == tomorrowDay)
                    {
                        priceCells[i].ShowTomorrow(pTomorrow);
                        tomorrowPriceFound = true;
                    }
                    else if (tomorrowPriceFound == true)
                    {
                        priceCells[i].ShowTomorrow(null);
                    }
                }
            }
        }

        public Site GetCurrentStation()
        {
            return BindingContext as Site;
        }
        private void BtnClose_Clicked(object sender, EventArgs e)
        {
            Close();
        }

        private void BtnNavigate_Clicked(object sender, EventArgs e)
        {
            Site station = BindingContext as Site;
            if (station != null)
            {
                // Opens the platform maps app with driving directions to the station's
                // coordinates; the returned task is not awaited.
                Xamarin.Essentials.Location location = new Xamarin.Essentials.Location(station.lat, station.lng);

                var options = new MapLaunchOptions
                {
                    NavigationMode = NavigationMode.Driving,
                    Name = station.getTitle
                };
                location.OpenMapsAsync(options);
            }
        }
        private void BtnPhone_Clicked(object sender, EventArgs e)
        {
            Site station = BindingContext as Site;
            // The button acts only when the station has a phone number, and dials only when the
            // popup returns 1.
            if (station != null && station.phone.Length > 0)
            {
                MainPage.Current.AddPopup(new QuestionPopup("Phone Call", "Would you like to call number " + station.getPhone + "?", "No", "Yes", null, (i) => 
                {
                    if (i == 1)
                    {
                        try
                        {
                            // Spaces, hyphens and dots are removed before dialing ("555-12 34"
                            // becomes "5551234"); any exception from the dialer shows a toast
                            // instead.
                            PhoneDialer.Open(station.phone.Trim().Replace(" ", "").Replace("-", "").Replace(".", ""));
                        }
                        catch (Exception)
                        {
                            Toast.Show(MainPage.Current, "Unable to make call.", Toast.SHORT);
                        }
                    }
                }), -1);
            }
        }

        private void BtnEdit_Clicked(object sender, EventArgs e)
        {
            // Editing is locked until 3 days (259200 s) after the stored first-open time; if that
            // preference is missing it defaults to now, so editing stays locked.
            if (Time.UtcNow() - Preferences.Get("timeFirstOpened", Time.UtcNow()) < 86400 * 3)
            {
                MainPage.Current.AddPopup(new QuestionPopup("Cannot edit station", "Sorry but you cannot edit this station as you're new to SolroNia. This feature will become available in a few days.", "Ok", null, null, null), -1);
            }
            else
            {
                Site station = BindingContext as Site;
                if (station != null)
                {
                    MainPage.Current.AddView(new StationEditor(station));
                }
            }
        }

        private void BtnReport_Clicked(object sender, EventArgs e)
        {
            // The report is sent only when the popup returns 1 with non-empty trimmed text. The
            // station id goes as its absolute value and the reason is URL-encoded, and a reply
            // containing "saved:" counts as success.
            MainPage.Current.AddPopup(new InputPopup("Reporting site for removal", "Please provide a short description explaining why this station should be removed.", "", "Tell us here", false, 100, null, async (b, t) =>
            {
                if (b == 1 && t.Trim().Length > 0)
                {
                    // BindingContext is read when the popup closes, so the report concerns the
                    // station shown at that moment.
                    Site station = BindingContext as Site;
                    if (station != null)
                    {
                        string response = await Downloader.Get(Kore.url + "deletestation.php?ver=" + Kore.Ver + "&station=" + Math.Abs(station.id) + "&reason=" + Kore.UrlEncode(t.Trim()) + "&device=" + Preferences.Get("Device_Id", ""));
                        if (response != null && response.Contains("saved:"))
                            Toast.Show(MainPage.Current, "Report sent. Thank you!", Toast.SHORT);
                        else
                            Toast.Show(MainPage.Current, "Unable to send right now. Please try again.", Toast.SHORT);
                    }
                }
            }), -1);
        }

        private void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            // Paints only while a Site is bound: a radial gradient from Blue to DarkBlue, centered
            // 46 units (scaled by display density into pixels) in from the top-right corner, with
            // a radius of 75% of the canvas width and clamped beyond it.
            if (BindingContext is Site)
            {
                SKImageInfo info = e.Info;
                SKCanvas canvas = e.Surface.Canvas;
                canvas.Clear();

                using (var paint = new SKPaint())
                {
                    // The Forms colors are converted to SkiaSharp colors through their hex
                    // strings.
                    SKColor.TryParse(FuelColor.Blue.ToHex(), out SKColor color1);
                    SKColor.TryParse(FuelColor.DarkBlue.ToHex(), out SKColor color2);

                    float margin = 46f * (float)DeviceDisplay.MainDisplayInfo.Density;
                    paint.Shader = SKShader.CreateRadialGradient(new SKPoint(info.Rect.Width - margin, margin), (info.Rect.Width * 0.75f), new SKColor[] { color1, color2 }, null, SKShaderTileMode.Clamp);

                    canvas.DrawRect(info.Rect, paint);
                }
            }
        }
    }
}
