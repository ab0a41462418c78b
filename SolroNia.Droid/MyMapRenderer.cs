/*
 * Draws MyMapGMS with Google Maps on Android, and is also registered with DependencyService as the
 * IMapControls implementation. Once an element is attached, the renderer requests the native map.
 * OnMapReady keeps it in a static field, hooks up click and drag handlers and applies the UI
 * settings and the saved layer. Because the field is static, the separate DependencyService
 * instance drives the same map through the IMapControls methods. Markers carry a site id tag that
 * MarkerClick uses to find the matching pin. Drag mode needs StartDragPin before
 * GetDragPinLocation or StopDragPin.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using SolroNia;
using SolroNia.Droid;
using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.Models.Map;
using SolroNia.Views.Map;
using static SolroNia.Views.Map.MyMapGMS;
using Java.Util;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Maps.Android;
using Xamarin.Forms.Platform.Android;
using Double = System.Double;
using Math = System.Math;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(MyMapGMS), typeof(SolroNia.Droid.MyMapRenderer))]
[assembly: Dependency(typeof(SolroNia.Droid.MyMapRenderer))]

namespace SolroNia.Droid
{
    public class MyMapRenderer : MapRenderer, IMapControls
    {
        /// <summary>
        /// Null until OnMapReady runs; every instance shares it.
        /// </summary>
        private static GoogleMap NativeMap;

        /// <summary>
        /// The parameterless constructor uses the application context, which lets DependencyService
        /// create an instance with no element.
        /// </summary>
        public MyMapRenderer() : base(Android.App.Application.Context)
        {
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            // Runs after the base handler so the location button stays off after an IsShowingUser
            // change. Errors from the settings call are ignored.
            if (e.PropertyName == Xamarin.Forms.Maps.Map.IsShowingUserProperty.PropertyName)
            {
                if (NativeMap != null)
                {
                    try
                    {
                        NativeMap.UiSettings.MyLocationButtonEnabled = false;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Maps.Map> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement != null)
            {
                // Passes this object as the callback, so the native map arrives in OnMapReady.
                Control.GetMapAsync(this);
            }
        }

        protected override void OnMapReady(GoogleMap map)
        {
            base.OnMapReady(map);

            if (map != null)
            {
                // Each call replaces the shared map and subscribes the handlers on the new one.
                NativeMap = map;
                NativeMap.MapClick += NativeMap_MapClick;
                NativeMap.MarkerClick += NativeMap_MarkerClick;
                NativeMap.MarkerDragEnd += NativeMap_MarkerDragEnd;

                NativeMap.UiSettings.ZoomControlsEnabled = false;
                NativeMap.UiSettings.ZoomGesturesEnabled = true;
                NativeMap.UiSettings.MyLocationButtonEnabled = false;
                NativeMap.UiSettings.TiltGesturesEnabled = false;
                NativeMap.UiSettings.RotateGesturesEnabled = false;
                NativeMap.UiSettings.ScrollGesturesEnabled = true;

                // The "mapLayer" preference defaults to 0, which gives the normal map.
                SetLayerStyle(Xamarin.Essentials.Preferences.Get("mapLayer", 0));
            }

            // Requests 64 units of bottom padding; this does nothing while the map is still null.
            SetPadding(new Xamarin.Forms.Thickness(0, 0, 0, 64));
        }

        public void SetLayerStyle(int v)
        {
            // Only 0 gives the normal map; any other value, such as 1 or 2, gives hybrid.
            NativeMap.MapType = v == 0 ? GoogleMap.MapTypeNormal : GoogleMap.MapTypeHybrid;
        }

        private void NativeMap_MarkerClick(object sender, GoogleMap.MarkerClickEventArgs e)
        {
            // Untagged markers, such as the drag pin, ignore taps.
            if (e.Marker.Tag == null)
                return;
            // The tag is the site id set in AddMapPin. If that lookup fails, the absolute value is
            // tried, so -42 becomes 42.
            var markerId = ((int)e.Marker.Tag);
            var customMapPin = MyMap.Current.GetCustomMapPin(markerId);
            if (customMapPin == null)
            {
                customMapPin = MyMap.Current.GetCustomMapPin(Math.Abs(markerId));
            }
            customMapPin?.Select();
        }

        private void NativeMap_MapClick(object sender, GoogleMap.MapClickEventArgs e)
        {
            MyMap.Current.DeselectCurrentPin(true);
        }

        public float GetZoomLevel()
        {
            try
            {
                // Returns 1 when there is no map or reading the camera throws.
                return NativeMap?.CameraPosition.Zoom ?? 1f;
            }
            catch (Exception)
            {
            }
            return 1f;
        }

        public void ZoomIn(bool animate = true)
        {
            if (animate)
            {
                // Zooms to the fixed level SafeMinZoomLevel + 1, not current + 1, and keeps the
                // current centre. With 10, the zoom becomes 11 whatever it was.
                NativeMap?.AnimateCamera(CameraUpdateFactory.NewLatLngZoom(NativeMap.CameraPosition.Target, (float)(Kore.SafeMinZoomLevel + 1)));
            }
            else
            {
                NativeMap?.MoveCamera(CameraUpdateFactory.NewLatLngZoom(NativeMap.CameraPosition.Target, (float)(Kore.SafeMinZoomLevel + 1)));
            }
        }

        public void LoadPinImages(Action callback)
        {
            // The range 0..maxID is inclusive; ids for which Get returns null are skipped.
            for (int b = 0; b <= FuelBrand.maxID; b++)
            {
                var brand = FuelBrand.Get(b);
                if (brand != null)
                {
                    // The resource name is "pin_" plus the brand name lowercased with spaces
                    // removed, plus a digit, so "Big Fuel" gives pin_bigfuel0 and pin_bigfuel1.
                    // pin0 becomes a marker descriptor and pin1 a Bitmap.
                    int resID = Android.App.Application.Context.Resources.GetIdentifier("pin_" + brand.name.Replace(" ", "").ToLower() + "0", "drawable", Android.App.Application.Context.PackageName);
                    try
                    {
                        brand.pin0 = BitmapDescriptorFactory.FromResource(resID);
                    }
                    catch (Exception)
                    {
                    }

                    int resID1 = Android.App.Application.Context.Resources.GetIdentifier("pin_" + brand.name.Replace(" ", "").ToLower() + "1", "drawable", Android.App.Application.Context.PackageName);
                    brand.pin1 = BitmapFactory.DecodeResource(Android.App.Application.Context.Resources, resID1);
                }
            }
            // Runs right away on the caller's thread once the loop ends.
            callback.Invoke();
        }

        public void MoveMapTo(Location loc)
        {
            NativeMap?.AnimateCamera(CameraUpdateFactory.NewLatLng(new LatLng(loc.lat, loc.lng)));
        }

        public object AddMapPin(object pin)
        {
            // Needs the map to be ready. The returned Marker is the handle that RemoveMapPin
            // expects.
            var marker = NativeMap.AddMarker((pin as CustomMapPin).markerOptions as MarkerOptions);
            marker.Tag = (pin as CustomMapPin).site.id;
            return marker;
        }

        public void RemoveAllMapPins()
        {
            // Clear removes every marker, the drag pin included.
            NativeMap?.Clear();
        }

        public void RemoveMapPin(object pin)
        {
            (pin as Marker)?.Remove();
        }

        public void SetPadding(Xamarin.Forms.Thickness padding)
        {
            // Thickness is in device-independent units, so each side is multiplied by the density:
            // 64 × 2.625 = 168 pixels.
            double density = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Density;
            NativeMap?.SetPadding((int)(padding.Left * density), (int)(padding.Top * density), (int)(padding.Right * density), (int)(padding.Bottom * density));
        }

        public void DeselectPin(object o)
        {
        }

        private static Marker dragPin;
        private static MarkerOptions dragPinOpts;
        private static Location dragPinLoc;

        public void StartDragPin(Location l)
        {
            // Clears the map first so the drag pin is the only marker.
            MyMap.Current.RemoveAllMapPins();
            // A new Location, so drag updates do not change the caller's object.
            dragPinLoc = new Location(l.lat, l.lng);
            dragPinOpts = new MarkerOptions();
            dragPinOpts.SetPosition(new LatLng(l.lat, l.lng));
            dragPinOpts.SetTitle("Move pin");
            dragPinOpts.SetSnippet("Long touch to pick up");
            int resID = Android.App.Application.Context.Resources.GetIdentifier("pin", "drawable", Android.App.Application.Context.PackageName);
            dragPinOpts.SetIcon(BitmapDescriptorFactory.FromResource(resID));
            // Centres the icon horizontally and anchors it near its bottom so the tip sits on the
            // position.
            dragPinOpts.Anchor(0.5f, 0.9414f);
            dragPin = NativeMap?.AddMarker(dragPinOpts);
            dragPin.Draggable = true;
            dragPin.ShowInfoWindow();
            MyMap.Current.MoveMapTo(l);
        }

        private void NativeMap_MarkerDragEnd(object sender, GoogleMap.MarkerDragEndEventArgs e)
        {
            // Writes into the shared dragPinLoc, so GetDragPinLocation returns where the pin was
            // dropped.
            dragPinLoc.lat = e.Marker.Position.Latitude;
            dragPinLoc.lng = e.Marker.Position.Longitude;
        }

        public Location GetDragPinLocation()
        {
            // Returns the shared object, not a copy; it is null before the first StartDragPin.
            return dragPinLoc;
        }

        public void StopDragPin()
        {
            // Removes only the marker; dragPinLoc keeps the last position.
            dragPin.Remove();

        }

        public Task ShowUserLocationAsync(Location loc)
        {
            return null;
        }
    }
}
