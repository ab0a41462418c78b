/*
 * A grid that hosts a MyMapGMS map only when Google services are available, and forwards camera,
 * padding, pin and drag calls to that map's IMapCon, skipping the null-checked ones when no map
 * was created. Map movement arrives in MapMoved. It either clears the pins when zoomed out past
 * Kore.SafeMinZoomLevel or debounces through StartDelayedMapUpdate into UpdateMap. UpdateMap
 * filters StationList.Current.AllStations to a box around the visible region, requests prices and
 * reconciles pins in AddMapPinsFromList. That method reuses pins from deletedPins before creating
 * new ones. The static Current lets MyMapGMS call back into this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.Models.Map;
using SolroNia.Views.Core;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using static SolroNia.Views.Map.MyMapGMS;
using Location = SolroNia.Models.Location;

namespace SolroNia.Views.Map
{
    public class MyMap : Grid
    {
        /// <summary>
        /// Set in the constructor before the map child exists, so MyMapGMS can reach MapMoved as
        /// soon as its region changes.
        /// </summary>
        public static MyMap Current;

        /// <summary>
        /// Site id of the selected pin; DeselectCurrentPin looks it up, and AddMapPinsFromList
        /// restarts its bounce when that site's pin is re-added.
        /// </summary>
        public int currentlySelectedPinId;
        public List<CustomMapPin> currentPins = new List<CustomMapPin>();
        /// <summary>
        /// Pool of removed pins; RemoveMapPin and RemoveAllMapPins move pins here, and
        /// GetBestDeletedPin takes them back out for reuse.
        /// </summary>
        public List<CustomMapPin> deletedPins = new List<CustomMapPin>();
        /// <summary>
        /// While true, MapMoved, OutOfZoomLevel and the site-list part of UpdateMap do nothing, and
        /// the zoom-in button stays hidden.
        /// </summary>
        public bool isDraggingPin;
        private ConfirmButtons dragButtons = new ConfirmButtons();

        public ButtonFrame grdZoomIn;
        private MyMapGMS googleMap;
        private bool firstRefresh = true;
        /// <summary>
        /// A latitude of 0 acts as "not captured yet" in MapMoved.
        /// </summary>
        private Position lastCenter = new Position(0, 0);
        private Action<Location> dragPinCallback;
        /// <summary>
        /// Debounce state: 0 idle, 1 timer pending, 2 timer pending and another move arrived since
        /// it started.
        /// </summary>
        private int delayedUpdateState;

        private float lastZoom;

        public MyMap()
        {
            Current = this;

            // Starts a location lookup without awaiting it, only once the shouldShowWelcome
            // preference is false; the third argument is true when MainPage.StartupUri is null.
            if (!Preferences.Get("shouldShowWelcome", true))
            {
                _ = MyLocation.FindMyLocationAsync(false, false, MainPage.StartupUri == null);
            }

            // Without Google services no map child is created, so the null-checked forwards below
            // do nothing.
            if (MainPage.IsGoogleServices)
            {
                googleMap = new MyMapGMS
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                    IsShowingUser = false
                };
                Children.Add(googleMap);
            }
        }

        public void SetLayerStyle(int v)
        {
            if (googleMap != null)
            {
                googleMap.IMapCon.SetLayerStyle(v);
            }
        }

        public void SetZoomView(ButtonFrame grdZoomIn)
        {
            this.grdZoomIn = grdZoomIn;
        }

        public void ShowUserLocation(Location loc)
        {
            // On UWP the location is pushed through the platform controls; elsewhere the map's own
            // user layer is switched on and loc is not used.
            if (Device.RuntimePlatform == Device.UWP)
            {
                if (googleMap != null)
                {
                    googleMap.IMapCon.ShowUserLocationAsync(loc);
                }
            }
            else
            {
                if (googleMap != null)
                {
                    googleMap.IsShowingUser = true;
                }
            }
        }

        public void MoveToRegion(MapSpan mapSpan)
        {
            if (googleMap != null)
            {
                googleMap.MoveToRegion(mapSpan);
            }
        }

        public void DeselectPin(object v)
        {
            if (googleMap != null)
            {
                googleMap.IMapCon.DeselectPin(v);
            }
        }

        /// <summary>
        /// The callback is later invoked with the chosen location by SaveDragPin, or with null by
        /// CancelDragPin(true).
        /// </summary>
        public void StartDragPin(Location newLoc, Location origLoc, Action<Location> callback)
        {
            isDraggingPin = true;
            SearchBar.Current.IsVisible = false;

            dragButtons.SetOriginalLocation(origLoc);
            dragButtons.Current_SizeChanged(MainPage.Current, null);
            MainPage.Current.AddView(dragButtons);

            // Resetting to 0 makes any pending delayed-update timer fall through both of its
            // branches, so no refresh fires as the drag begins.
            delayedUpdateState = 0;

            if (googleMap != null)
            {
                googleMap.IMapCon.StartDragPin(newLoc);
            }

            dragPinCallback = callback;
        }

        public void CancelDragPin(bool invoke)
        {
            SearchBar.Current.IsVisible = true;
            MainPage.Current.RemoveView(dragButtons);

            if (googleMap != null)
            {
                googleMap.IMapCon.StopDragPin();
            }

            delayedUpdateState = 0;

            isDraggingPin = false;
            // SaveDragPin passes false here and invokes the callback itself with the real
            // location.
            if (invoke)
            {
                dragPinCallback?.Invoke(null);
            }
        }

        public void ZoomIn(bool animate = true)
        {
            if (googleMap != null)
            {
                googleMap.IMapCon.ZoomIn(animate);
            }
        }

        public void SaveDragPin()
        {
            // The location is read while the drag is still active, before CancelDragPin calls
            // StopDragPin.
            var dragLoc = googleMap?.IMapCon.GetDragPinLocation();
            CancelDragPin(false);
            dragPinCallback?.Invoke(dragLoc);
        }

        public Location GetDragPinLocation()
        {
            return googleMap.IMapCon.GetDragPinLocation();
        }

        public float GetZoomLevel()
        {
            return googleMap.IMapCon.GetZoomLevel();
        }

        public void MoveMapTo(Location loc)
        {
            googleMap?.IMapCon.MoveMapTo(loc);
        }

        /// <summary>
        /// Top is overwritten with 75, Right with the open logbook's width, and Bottom gains 64.
        /// Safe-zone insets are then added. For example, with Height 800 and an incoming Bottom of
        /// 10, the padding becomes 75 over 74, which is 149 and less than 700, so it is applied.
        /// </summary>
        public void SetPadding(Thickness padding)
        {
            padding.Top = 75;
            padding.Right = Logbook.Current.isOpen ? Logbook.Current.Width : 0;
            padding.Bottom += 64;

            if (Height - 100 > padding.VerticalThickness)
            {
                var safeZone = Display.GetSafeZone();
                googleMap?.IMapCon.SetPadding(new Thickness(padding.Left, padding.Top + safeZone.Top, padding.Right,
                    padding.Bottom + safeZone.Bottom));
            }
        }

        /// <summary>
        /// Zoom 10 gives 80000 / 1024, about 78 km, halving with each further zoom level.
        /// </summary>
        public static double ZoomToKM(double zoom)
        {
            return 40000 / System.Math.Pow(2, zoom) * 2;
        }

        /// <summary>
        /// Searches the live pins first, then optionally the pool, and returns null if neither list
        /// holds the id.
        /// </summary>
        public CustomMapPin GetCustomMapPin(int id, bool searchDeleted = false)
        {
            foreach (var cmp in currentPins)
            {
                if (cmp.site.id == id)
                {
                    return cmp;
                }
            }

            if (searchDeleted)
            {
                foreach (var cmp in deletedPins)
                {
                    if (cmp.site.id == id)
                    {
                        return cmp;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The available width is divided by 200 to give the scale. For example, width 380 with
        /// margins of 30 and 30 gives 320 / 200, capped at 1. Width 200 gives 140 / 200, which is
        /// 0.7, so the button is hidden because the scale is not above 0.75.
        /// </summary>
        public void SetZoomInButtonsMargin()
        {
            var offsetLeft = 30;
            var offsetTop = 100 + Display.GetSafeZone().Top;
            var offsetRight = Logbook.Current?.isOpen == true ? Logbook.Current?.Width + 30 : 30;
            grdZoomIn.Margin = new Thickness(offsetLeft, offsetTop, (double) offsetRight, 0);
            var maxScale = MainPage.Current.Width - grdZoomIn.Margin.Left - grdZoomIn.Margin.Right;
            grdZoomIn.Scale = System.Math.Min(1, maxScale / 200);
            grdZoomIn.IsVisible = GetZoomLevel() <= Kore.SafeMinZoomLevel && grdZoomIn.Scale > 0.75d && !isDraggingPin &&
                                  StationEditor.Current == null;
        }

        public List<Site> GetSiteList(List<Site> src, double minLat, double maxLat, double minLng, double maxLng)
        {
            var output = new List<Site>();

            for (var i = 0; i < src.Count; ++i)
            {
                var site = src[i];

                if (site.lat >= minLat && site.lat <= maxLat)
                {
                    if (site.lng >= minLng && site.lng <= maxLng)
                    {
                        output.Add(site);
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// On Android the platform returns a native marker, which is stored in pin.pin; elsewhere
        /// the existing pin.pin is handed over and the return value is ignored.
        /// </summary>
        public void AddMapPin(CustomMapPin pin)
        {
            currentPins.Add(pin);

            if (Device.RuntimePlatform == Device.Android)
            {
                if (googleMap != null)
                {
                    pin.pin = googleMap.IMapCon.AddMapPin(pin);
                }
            }
            else
            {
                googleMap?.IMapCon.AddMapPin(pin.pin);
            }
        }

        public void AddMapPinsFromList(List<Site> list)
        {
            // remove pins that aren't in the list
            for (var i = currentPins.Count - 1; i >= 0; --i)
            {
                // Membership here uses List.Contains on the site object, while IsInPinList below
                // matches by site id.
                if (!list.Contains(currentPins[i].site))
                {
                    RemoveMapPin(currentPins[i]);
                }
            }

            // update or add new pins
            foreach (var s in list)
            {
                if (!IsInPinList(s))
                {
                    CustomMapPin newCmp;
                    // Reuses a pooled pin, chosen by GetBestDeletedPin, and refreshes it with the
                    // new site; a new pin is created only when the pool is empty.
                    if (deletedPins.Count > 0)
                    {
                        newCmp = GetBestDeletedPin(s);
                        newCmp.Update(s);
                    }
                    else
                    {
                        newCmp = new CustomMapPin(s);
                    }

                    if (newCmp.site.id == currentlySelectedPinId) newCmp.Bounce(true);
                    AddMapPin(newCmp);
                }
                else
                {
                    foreach (var c in currentPins)
                    {
                        // Matches by reference, so a different Site object with the same id is not
                        // refreshed.
                        if (c.site == s)
                        {
                            c.Update(null);
                            break;
                        }
                    }
                }
            }
        }

        public void RemoveMapPin(int oldID)
        {
            RemoveMapPin(GetCustomMapPin(oldID));
        }

        /// <summary>
        /// A null pin, such as an unknown id from the int overload, is ignored.
        /// </summary>
        public void RemoveMapPin(CustomMapPin pin)
        {
            if (pin != null)
            {
                pin.Bounce(false);

                if (googleMap != null)
                {
                    googleMap.IMapCon.RemoveMapPin(pin.pin);
                }

                // Clearing the Android native handle makes AddMapPin store a fresh marker if this
                // pin is reused.
                if (Device.RuntimePlatform == Device.Android)
                {
                    pin.pin = null;
                }

                deletedPins.Add(pin);
                currentPins.Remove(pin);
            }
        }

        public void DeselectCurrentPin(bool closeDetails)
        {
            var cmp = GetCustomMapPin(currentlySelectedPinId);
            if (cmp == null)
            {
                // The selected pin may already have been moved to the pool by a refresh, so the
                // pool is searched as a fallback.
                cmp = GetCustomMapPin(currentlySelectedPinId, true);
            }

            cmp?.Deselect();

            if (closeDetails && StationDetails.Current?.isOpen == true) StationDetails.Current?.SlideOut();
            if (closeDetails && StationPopup.Current?.isOpen == true) StationPopup.Current?.Hide(true);
        }

        public void RemoveAllMapPins()
        {
            try
            {
                // Platform-side clearing happens first, and any exception from it is swallowed so
                // the local lists are still emptied.
                if (googleMap != null)
                {
                    googleMap.IMapCon.RemoveAllMapPins();
                }
            }
            catch
            {
            }

            if (currentPins != null && currentPins.Count > 0)
                for (var i = currentPins.Count - 1; i >= 0; --i)
                {
                    try
                    {
                        currentPins[i].Bounce(false);
                        if (Device.RuntimePlatform == Device.Android)
                        {
                            currentPins[i].pin = null;
                        }

                        deletedPins.Add(currentPins[i]);
                        currentPins.RemoveAt(i);
                    }
                    catch
                    {
                    }
                }
        }

        private bool IsInPinList(Site s)
        {
            foreach (var c in currentPins)
            {
                if (c.site.id == s.id)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Requires a non-empty pool, as AddMapPinsFromList checks. A pin with the same id or
        /// identical coordinates is preferred; otherwise the last pooled pin is taken.
        /// </summary>
        private CustomMapPin GetBestDeletedPin(Site site)
        {
            for (var i = 0; i < deletedPins.Count; ++i)
                if (deletedPins[i].site.id == site.id ||
                    deletedPins[i].site.lat == site.lat && deletedPins[i].site.lng == site.lng)
                {
                    var cmp = deletedPins[i];
                    deletedPins.RemoveAt(i);
                    return cmp;
                }

            var last = deletedPins[deletedPins.Count - 1];
            deletedPins.RemoveAt(deletedPins.Count - 1);
            return last;
        }

        public void UpdateMapPin(Site site)
        {
            foreach (var cmp in currentPins)
            {
                if (cmp.site == site)
                {
                    cmp.Update(null);
                    break;
                }
            }
        }

        public void UpdateAllPins()
        {
            foreach (var cmp in currentPins) cmp.Update(null);
        }

        public MapSpan GetVisibleRegion()
        {
            return googleMap.VisibleRegion;
        }

        public void MapMoved()
        {
            if (!isDraggingPin && StationEditor.Current == null)
            {
                // The first call captures the current center and zoom as the baseline that
                // UpdateMap compares against.
                if (lastCenter.Latitude == 0)
                {
                    if (googleMap != null)
                    {
                        lastCenter = googleMap.VisibleRegion.Center;
                    }

                    lastZoom = GetZoomLevel();
                }

                // The first time the zoom is above the threshold, the refresh is forced
                // immediately. Below the threshold, pins are cleared. At exactly the threshold the
                // code debounces, and the timer then calls OutOfZoomLevel because the zoom is not
                // above the threshold.
                if (firstRefresh && GetZoomLevel() > Kore.SafeMinZoomLevel)
                {
                    UpdateMap(true);
                    firstRefresh = false;
                }
                else if (GetZoomLevel() < Kore.SafeMinZoomLevel)
                {
                    OutOfZoomLevel();
                }
                else
                {
                    StartDelayedMapUpdate();
                }
            }
        }

        /// <summary>
        /// Waits 300 ms. Any move during the wait sets state 2, so when the timer fires it starts
        /// another 300 ms wait instead of updating. The refresh only happens after a full 300 ms
        /// window with no further move.
        /// </summary>
        private void StartDelayedMapUpdate()
        {
            if (delayedUpdateState == 0)
            {
                delayedUpdateState = 1;
                TaskEx.DelayRun(300, delegate
                {
                    if (delayedUpdateState == 1)
                    {
                        delayedUpdateState = 0;
                        if (GetZoomLevel() > Kore.SafeMinZoomLevel)
                        {
                            grdZoomIn.IsVisible = false;
                            UpdateMap(false);
                        }
                        else
                        {
                            OutOfZoomLevel();
                        }
                    }
                    else if (delayedUpdateState == 2)
                    {
                        delayedUpdateState = 0;
                        StartDelayedMapUpdate();
                    }
                });
            }
            else
            {
                delayedUpdateState = 2;
            }
        }

        /// <summary>
        /// Setting lastZoom to 1 makes the next UpdateMap see a zoom change of more than 0.75 at
        /// any usable zoom, so it rebuilds the pins.
        /// </summary>
        private void OutOfZoomLevel()
        {
            if (!isDraggingPin && StationEditor.Current == null)
            {
                if (grdZoomIn != null)
                {
                    grdZoomIn.IsVisible = true;
                }

                RemoveAllMapPins();
                StationList.Current?.ClearList();

                lastZoom = 1f;

                DeselectCurrentPin(true);
            }
        }

        public void UpdateMap(bool forceUpdate)
        {
            if (GetVisibleRegion() != null && GetZoomLevel() > Kore.SafeMinZoomLevel)
            {
                var visReg = GetVisibleRegion();

                if (visReg != null)
                {
                    // Refreshes when the center moves more than 35% of the visible latitude span
                    // or 25% of the longitude span, or the zoom changes by more than 0.75. For
                    // example, with a 0.2° latitude span, a 0.08° shift exceeds 0.07 and triggers
                    // a refresh.
                    if (forceUpdate || System.Math.Abs(lastCenter.Latitude - visReg.Center.Latitude) >
                        visReg.LatitudeDegrees * 0.35
                        || System.Math.Abs(lastCenter.Longitude - visReg.Center.Longitude) >
                        visReg.LongitudeDegrees * 0.25
                        || System.Math.Abs(lastZoom - GetZoomLevel()) > 0.75)
                    {
                        grdZoomIn.IsVisible = false;

                        lastZoom = GetZoomLevel();
                        lastCenter = visReg.Center;

                        if (!isDraggingPin)
                        {
                            // The query box is the center plus or minus the full span, so it is
                            // twice the visible width and height.
                            var l = GetSiteList(StationList.Current.AllStations,
                                visReg.Center.Latitude - visReg.LatitudeDegrees,
                                visReg.Center.Latitude + visReg.LatitudeDegrees,
                                visReg.Center.Longitude - visReg.LongitudeDegrees,
                                visReg.Center.Longitude + visReg.LongitudeDegrees);

                            StationList.Current?.UpdateList();

                            // Requests prices around the center, using the larger of the two
                            // spans.
                            Downloader.GetPrices(visReg.Center,
                                System.Math.Max(visReg.LatitudeDegrees, visReg.LongitudeDegrees));

                            if (l != null && l.Count > 0)
                            {
                                // Pins are added in order from north to south.
                                l = new List<Site>(from i in l orderby i.lat descending select i);

                                AddMapPinsFromList(l);
                            }
                        }
                    }
                }
            }
            else
            {
                OutOfZoomLevel();
            }
        }
    }
}
