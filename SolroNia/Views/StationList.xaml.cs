/*
 * A station list panel that slides in from the left over the map and lists the stations inside the
 * map's visible region. AllStations holds every loaded station sorted by id, so the static helpers
 * can find and insert stations by binary search. UpdateList rebuilds VisibleStations from the
 * visible region and sorts it by distance or price according to the "sort" preference. SlideIn and
 * SlideOut animate the panel and adjust the map padding, the bottom bar, the logbook and the
 * station popup. Scrolling hides or restores the header. LoadAllSitePrices reloads prices for the
 * selected fuel and saves the changed stations in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.Views.Popups;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StationList : ContentView
    {
        /// <summary>
        /// Must stay in ascending id order, because GetSiteWithID and InsertInToFullSiteList both
        /// binary search it; adding stations any other way breaks lookups.
        /// </summary>
        public List<Site> AllStations = new List<Site>();
        public List<Site> FilteredStations = new List<Site>();
        /// <summary>
        /// UpdateList and ClearList replace this collection rather than changing it, so
        /// LstStations.ItemsSource has to be assigned again after each rebuild.
        /// </summary>
        public ObservableCollection<Site> VisibleStations = new ObservableCollection<Site>();

        public bool isOpen = false;

        /// <summary>
        /// Set to the most recently constructed instance; the static helpers read AllStations
        /// through it, so one StationList must exist before they are called.
        /// </summary>
        public static StationList Current;

        public StationList()
        {
            InitializeComponent();

            Current = this;

            // Needs MainPage.Current to be set before this constructor runs.
            MainPage.Current.SizeChanged += Current_SizeChanged;

            // Preference "sort" is 0 for cheapest and anything else for closest; UpdateList and
            // BtnSort_Clicked use the same mapping.
            LblSort.Text = "Sort By " + (Preferences.Get("sort", 0) == 0 ? "Cheapest" : "Closest");
        }

        public void Current_SizeChanged(object sender, EventArgs e)
        {
            // On iOS the panel is shifted inside the safe area, while the blue and grey boxes use
            // negative margins to reach back under the insets so their backgrounds still fill the
            // notch area.
            if (Device.RuntimePlatform == Device.iOS)
            {
                Thickness s = Display.GetSafeZone(false);
                Margin = new Thickness(s.Left, 0, 0, 0);
                GrdMain.Margin = new Thickness(0, s.Top, 0, 0);
                BoxBlue.Margin = new Thickness(-s.Left, -s.Top, 0, 0);
                BoxBlue.HeightRequest = 100 + s.Top;
                BoxGrey.Margin = new Thickness(-s.Left, 0, 0, 0);
            }

            double mainW = (sender as MainPage).Width;
            // Examples: page width 400 gives 430, wider than the page, so the list is full screen;
            // 700 gives 315, raised to 340; 800 gives 360; 1200 gives 540, capped at 430.
            GrdMain.WidthRequest = mainW <= 430 ? 430 : Math.Max(340, Math.Min(mainW * 0.45, 430));

            // When closed, the panel is parked off screen to the left by its width plus 10, the
            // same position SlideOut animates to.
            GrdMain.TranslationX = isOpen ? 0 : -(GrdMain.WidthRequest + 10);

            if (BottomBar.Current?.TranslationY > 0)
            {
                MyAnimation.Animate(BottomBar.Current, "Show", x => BottomBar.Current.TranslationY = x,
                    BottomBar.Current.TranslationY, 0, 250, Easing.SinOut, null);
            }

            if (!IsFullScreen() && isOpen)
            {
                // Pads the map so its content is not hidden under the panel while the map is still
                // visible beside it.
                Map.MyMap.Current?.SetPadding(new Thickness(WidthRequest, 0, 0, 0));
            }
        }

        public bool IsFullScreen()
        {
            return Width >= MainPage.Current.Width;
        }

        public void SlideIn()
        {
            // GrdMain.IsEnabled is false while a slide animation runs, so a second call during one
            // returns without doing anything.
            if (!GrdMain.IsEnabled)
            {
                return;
            }

            IsVisible = true;
            GrdMain.IsEnabled = false;

            if (StationPopup.Current.isOpen)
            {
                StationPopup.Current.Hide(!IsFullScreen());
            }
            // Example: page width 900 and list width 430 leave 40, which is under 50, so the
            // logbook is slid out.
            if (Logbook.Current.isOpen && MainPage.Current.Width - GrdMain.WidthRequest * 2 < 50) //If list is full screen, slide out the logbook first
            {
                Logbook.Current.SlideOut();
            }

            // The completion delegate runs only after the 250 ms slide, so isOpen stays false and
            // the grid stays disabled until the panel is fully in.
            MyAnimation.Animate(this, "Show", x => GrdMain.TranslationX = x, GrdMain.TranslationX, 0, 250, Easing.SinOut, delegate
            {
                isOpen = true;
                GrdMain.IsEnabled = true;

                // UpdateList does not bind its rebuilt list while the panel is closed, so the
                // pending list is bound here.
                if (needsRefresh)
                {
                    LstStations.ItemsSource = VisibleStations;
                    ShowTopElements(true);
                }

                if (!IsFullScreen())
                {
                    Map.MyMap.Current?.SetPadding(new Thickness(Width, 0, 0, 0));
                }
                Map.MyMap.Current?.SetZoomInButtonsMargin();
            });
        }

        public void SlideOut()
        {
            if (!GrdMain.IsEnabled)
            {
                return;
            }

            GrdMain.IsEnabled = false;

            // The bottom bar is brought back if scrolling had pushed it down.
            if (BottomBar.Current?.TranslationY > 0)
            {
                MyAnimation.Animate(BottomBar.Current, "Show", x => BottomBar.Current.TranslationY = x,
                    BottomBar.Current.TranslationY, 0, 250, Easing.SinOut, null);
            }

            MyAnimation.Animate(this, "Hide", x => GrdMain.TranslationX = x, GrdMain.TranslationX, -(GrdMain.WidthRequest + 10), 250, Easing.SinIn, delegate
            {
                isOpen = false;
                IsVisible = false;
                GrdMain.IsEnabled = true;

                // A currentlySelectedPinId of 0 is treated as no selection; otherwise the pin is
                // selected again unless it is being dragged or the logbook is open.
                if (Map.MyMap.Current.currentlySelectedPinId != 0 && !Map.MyMap.Current.isDraggingPin && !Logbook.Current.isOpen)
                {
                    Map.MyMap.Current.GetCustomMapPin(Map.MyMap.Current.currentlySelectedPinId)?.Select();
                }
                if (Logbook.Current.isOpen)
                {
                    Map.MyMap.Current.GetCustomMapPin(Map.MyMap.Current.currentlySelectedPinId)?.Deselect();
                }

                // Map padding is cleared only when no StationEditor instance exists.
                if (StationEditor.Current == null)
                {
                    Map.MyMap.Current?.SetPadding(new Thickness(0));
                }
                BottomBar.Current.SetListImage(false);
                Map.MyMap.Current?.SetZoomInButtonsMargin();
            });
        }

        /// <summary>
        /// Set by every UpdateList call and cleared only when the new list was bound while the
        /// panel was open.
        /// </summary>
        bool needsRefresh = false;
        public void UpdateList()
        {
            needsRefresh = true;

            if (Map.MyMap.Current.GetVisibleRegion() != null)
            {
                // With no stations or at a zoom level not above Kore.SafeMinZoomLevel, the list is
                // cleared instead of filled.
                if (AllStations?.Count > 0 && Map.MyMap.Current?.GetZoomLevel() > Kore.SafeMinZoomLevel)
                {
                    // Bounds are the region centre plus or minus half its span, e.g. centre
                    // latitude 50 with 0.2 degrees gives 49.9 to 50.1.
                    List < Site > tempList = Map.MyMap.Current.GetSiteList(AllStations, Map.MyMap.Current.GetVisibleRegion().Center.Latitude - Map.MyMap.Current.GetVisibleRegion().LatitudeDegrees / 2,
                                                                       Map.MyMap.Current.GetVisibleRegion().Center.Latitude + Map.MyMap.Current.GetVisibleRegion().LatitudeDegrees / 2,
                                                                       Map.MyMap.Current.GetVisibleRegion().Center.Longitude - Map.MyMap.Current.GetVisibleRegion().LongitudeDegrees / 2,
                                                                       Map.MyMap.Current.GetVisibleRegion().Center.Longitude + Map.MyMap.Current.GetVisibleRegion().LongitudeDegrees / 2);
                
                    // The list is detached before VisibleStations is replaced.
                    LstStations.ItemsSource = null;
                    // Sorted by distance first; the price sort below is a stable OrderBy, so
                    // stations with equal prices stay nearest first.
                    VisibleStations = new ObservableCollection<Site>(tempList.OrderBy(i => i.distanceToYou));

                    if (Preferences.Get("sort", 0) == 0)
                    {
                        VisibleStations = new ObservableCollection<Site>(VisibleStations.OrderBy(i => i.sortPrice));
                    }

                    if (isOpen)
                    {
                        LstStations.ItemsSource = VisibleStations;
                        ShowTopElements(true);

                        // Keeps the station of the selected map pin centred in the list, without
                        // animation.
                        Site s = GetSiteWithID(Map.MyMap.Current.currentlySelectedPinId);
                        if (s != null)
                        {
                            LstStations.ScrollTo(VisibleStations.IndexOf(s), -1, ScrollToPosition.Center, false);
                        }

                        needsRefresh = false;
                    }
                }
                else
                {
                    ClearList();
                }
            }
            else
            {
                ClearList();
            }
        }
        public void ClearList()
        {
            LstStations.ItemsSource = null;
            VisibleStations = new ObservableCollection<Site>();
            // The synthetic event has a vertical offset of 0, so while the panel is open and
            // enabled it takes the near-top branch and restores a hidden header.
            LstStations_Scrolled(LstStations, new ItemsViewScrolledEventArgs { VerticalDelta = -100 });
        }

        private void BtnSort_Clicked(object sender, EventArgs e)
        {
            // The current preference index is preselected; the callback receives the chosen index
            // and item and acts only when an item was chosen and it differs from the stored sort.
            MainPage.Current.AddPopup(new ListPopup("Sort By", "", new List<string> { "Cheapest", "Closest" }, Preferences.Get("sort", 0),
                delegate (int i, object o)
                {
                    if (o != null && i != Preferences.Get("sort", 0))
                    {
                        LblSort.Text = "Sort By " + (o as ListPopup.ListItem).Name;
                        Preferences.Set("sort", i);
                        UpdateList();
                    }
                }));
        }

        private void LstStations_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LstStations.SelectedItem != null)
            {
                if (LstStations.SelectedItem is Site site)
                {
                    // Except on UWP, the station is marked selected for 100 ms as a short
                    // highlight.
                    if (Device.RuntimePlatform != Device.UWP)
                    {
                        site.isSelected = true;
                        TaskEx.DelayRun(100, delegate
                        {
                            site.isSelected = false;
                        });
                    }

                    // Clearing the selection lets a second tap on the same station raise
                    // SelectionChanged again.
                    TaskEx.DelayRun(100, delegate
                    {
                        (sender as CollectionView).SelectedItem = null;
                    });

                    Map.MyMap.Current.GetCustomMapPin(site.id)?.Select();
                }
            }
        }

        /// <summary>
        /// Lower-bound binary search: min ends at the first index whose id is not less than the
        /// target. Example with ids [3,7,9] and id 7: mid 1 sets max 0, mid 0 sets min 1, and index
        /// 1 holds 7. For id 8, min ends at 2, which holds 9, so null is returned.
        /// </summary>
        public static Site GetSiteWithID(int id)
        {
            //Binary search
            int min = 0, max = StationList.Current.AllStations.Count - 1;
            while (max >= min)
            {
                int mid = (min + max) / 2;
                if (StationList.Current.AllStations[mid].id < id)
                {
                    min = mid + 1;
                }
                else
                {
                    max = mid - 1;
                }
            }

            if (min < StationList.Current.AllStations.Count && StationList.Current.AllStations[min].id == id)
            {
                return StationList.Current.AllStations[min];
            }

            return null;
        }
        /// <summary>
        /// Uses the same lower-bound search, so inserting at min keeps the order; e.g. id 8 into
        /// [3,7,9] lands at index 2. A duplicate id goes before the existing one.
        /// </summary>
        public static void InsertInToFullSiteList(Site s)
        {
            //Binary search

            int min = 0, max = StationList.Current.AllStations.Count - 1;
            while (max >= min)
            {
                int mid = (min + max) / 2;
                if (StationList.Current.AllStations[mid].id < s.id)
                {
                    min = mid + 1;
                }
                else
                {
                    max = mid - 1;
                }
            }

            StationList.Current.AllStations.Insert(min, s);
        }

        public static async Task LoadAllSitePrices()
        {
            //Load the new prices

            List<Site> updateSites = new List<Site>();

            // Every station's price is reset, and stations that had one are remembered so their
            // cleared values are saved too.
            foreach (Site s in Current.AllStations)
            {
                if (s.price != 0 || s.priceTime != 0)
                {
                    updateSites.Add(s);
                }
                s.price = 0;
                s.priceTime = 0;
                s.nextPriceTime = 0;
            }

            // Only prices for the fuel in FuelType.selected are loaded.
            List<Price> prices = Database.GetPriceWhereFuel(FuelType.selected);
            if (prices != null && prices.Count > 0)
            {
                for (int i = 0; i < prices.Count; i++)
                {
                    Price p = prices[i];

                    Site s = GetSiteWithID(p.station);
                    if (s != null)
                    {
                        s.price = p.price;
                        s.priceTime = p.time;
                        s.nextPriceTime = p.time;
                        s.priceSource = p.source;

                        // Skips stations already queued, so each is saved only once.
                        if (!updateSites.Contains(s))
                        {
                            updateSites.Add(s);
                        }
                    }
                }
            }

            // Polls every 10 ms until siteDB has no open transaction, then writes all saves in a
            // single transaction.
            while (Database.siteDB.IsInTransaction)
            {
                await Task.Delay(10);
            }
            Database.siteDB.BeginTransaction();
            foreach (Site s in updateSites)
            {
                Database.SaveSite(s);
            }
            Database.siteDB.Commit();
        }

        private void LstStations_Scrolled(object sender, ItemsViewScrolledEventArgs e)
        {
            //When you are almost at the top, snap back up
            if (GrdMain.IsEnabled && isOpen && e.VerticalOffset < 50)
            {
                // Within 50 units of the top, a hidden header is brought back unless its show
                // animation is already running.
                if (BoxBlue.TranslationY < 0 && !BoxBlue.AnimationIsRunning("Show"))
                {
                    ShowTopElements(true);
                }
            }

            //If scrolling up, hide the top interface
            else if (GrdMain.IsEnabled && isOpen && e.VerticalDelta > 5 && !BoxBlue.AnimationIsRunning("Hide"))
            {
                ShowTopElements(false);

                //Animation!
                if (IsFullScreen())
                {
                    // In full screen the bottom bar is also pushed below the screen by its height
                    // plus the bottom safe inset.
                    MyAnimation.Animate(BottomBar.Current, "Hide", x => BottomBar.Current.TranslationY = x,
                        BottomBar.Current.TranslationY, BottomBar.Current.Height + Display.GetSafeZone(false).Bottom, 250, Easing.SinOut, null);
                }
            }
            //If scrolling down, show top element
            else if (GrdMain.IsEnabled && isOpen && e.VerticalDelta < 0)
            {
                if (!BoxBlue.AnimationIsRunning("Show"))
                {
                    ShowTopElements(true);

                    //Animation!
                    if (IsFullScreen() || BottomBar.Current.TranslationY > 0)
                    {
                        MyAnimation.Animate(BottomBar.Current, "Show", x => BottomBar.Current.TranslationY = x,
                        BottomBar.Current.TranslationY, 0, 250, Easing.SinOut, null);
                    }
                }
            }
        }
        /// <summary>
        /// With true, the header and sort button slide back to 0 and the button fades in; with
        /// false, both move up by 25 and the button fades out. The "Show" and "Hide" names are the
        /// ones the scroll handler checks with AnimationIsRunning.
        /// </summary>
        void ShowTopElements(bool v)
        {
            if (v)
            {
                MyAnimation.Animate(BoxBlue, "Show", x => BoxBlue.TranslationY = x, BoxBlue.TranslationY, 0, 250, Easing.SinOut);
                MyAnimation.Animate(BtnSort, "Show", x => BtnSort.TranslationY = x, BtnSort.TranslationY, 0, 250, Easing.SinOut);

                MyAnimation.Animate(BtnSort, "ShowOpacity", x => BtnSort.Opacity = x, BtnSort.Opacity, 1, 250, Easing.SinOut);
            }
            else
            {
                MyAnimation.Animate(BoxBlue, "Hide", x => BoxBlue.TranslationY = x, BoxBlue.TranslationY, -25, 250, Easing.SinOut);
                MyAnimation.Animate(BtnSort, "Hide", x => BtnSort.TranslationY = x, BtnSort.TranslationY, -25, 250, Easing.SinOut);

                MyAnimation.Animate(BtnSort, "HideOpacity", x => BtnSort.Opacity = x, BtnSort.Opacity, 0, 250, Easing.SinOut);
            }
        }
    }
}
