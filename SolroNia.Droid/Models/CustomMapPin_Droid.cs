/*
 * Builds Google Maps markers for fuel-site pins. UpdatePin creates the MarkerOptions once, sets
 * them to the site's coordinates and then picks an icon. Before the marker exists the icon goes on
 * the options, and afterwards straight on the Marker. A site with price 0 gets the brand's pin0
 * image. A priced site gets its price drawn onto a copy of pin1, and that icon is kept in pinIcons
 * for reuse. Maps calls are skipped when Google Play services are not installed.
 */
using System;
using System.Collections.Generic;
using Android.Gms.Maps.Model;
using SolroNia.Models.Map;

[assembly: Xamarin.Forms.Dependency(typeof(SolroNia.Droid.Models.CustomMapPin_Droid))]

namespace SolroNia.Droid.Models
{
    public class CustomMapPin_Droid : CustomMapPin.ICustomMapPinControls
    {
        /// <summary>
        /// Shared by all instances. An entry matches only on price, brand and isOld together, so
        /// one brand's 1459 marked old and its 1459 marked current are two separate icons.
        /// </summary>
        public static List<PinIcon> pinIcons = new List<PinIcon>();

        public void UpdatePin(CustomMapPin customPin)
        {
            // The options are made only once per pin. The anchor (0.5, 0.95) centres the image
            // horizontally and puts the site's point near its bottom edge.
            if (customPin.markerOptions == null)
                if (MainActivity.Current.IsGoogleServicesInstalled())
                {
                    customPin.markerOptions = new MarkerOptions();
                    (customPin.markerOptions as MarkerOptions).Anchor(0.5f, 0.95f); // 1 is lowest
                    (customPin.markerOptions as MarkerOptions).Draggable(false);
                }

            // The position is set on the options on every call, but an existing Marker is not
            // moved here.
            if (MainActivity.Current.IsGoogleServicesInstalled())
            {
                (customPin.markerOptions as MarkerOptions).SetPosition(new LatLng(customPin.site.lat, customPin.site.lng));
            }

            MakeMapPin(customPin);
        }

        private void MakeMapPin(CustomMapPin customPin)
        {
            // slow if you remake pins
            SolroNia.Models.FuelBrand brand = SolroNia.Models.FuelBrand.Get(customPin.site.brand);
            // An unknown brand leaves the current icon unchanged.
            if (brand == null)
                return;

            if (customPin.site.price == 0)
            {
                try
                {
                    if (customPin.pin == null)
                    {
                        if (MainActivity.Current.IsGoogleServicesInstalled())
                            if ((customPin.markerOptions as MarkerOptions).Icon != (BitmapDescriptor)brand.pin0)
                                (customPin.markerOptions as MarkerOptions).SetIcon((BitmapDescriptor)brand.pin0);
                    }
                    else
                    {
                        if (MainActivity.Current.IsGoogleServicesInstalled())
                            (customPin.pin as Marker).SetIcon((BitmapDescriptor)brand.pin0);
                    }
                }
                catch (Exception e) { }
                return;
            }

            // A cache hit returns at once. If setting that icon throws, the loop tries any later
            // match and otherwise falls through to draw a new icon.
            if (pinIcons.Count > 0)
                foreach (PinIcon pinIcon in pinIcons)
                    if (pinIcon.price == customPin.site.price && pinIcon.brand == customPin.site.brand && pinIcon.isOld == customPin.site.isPriceOld)
                        try
                        {
                            if (customPin.pin == null)
                            {
                                if (MainActivity.Current.IsGoogleServicesInstalled())
                                    if ((customPin.markerOptions as MarkerOptions).Icon != pinIcon.GmsBmp)
                                        (customPin.markerOptions as MarkerOptions).SetIcon(pinIcon.GmsBmp);
                            }
                            else
                            {
                                if (MainActivity.Current.IsGoogleServicesInstalled())
                                    (customPin.pin as Marker).SetIcon(pinIcon.GmsBmp);
                            }
                            return;

                        }
                        catch (Exception e) { }

            // The ARGB_8888 copy is made mutable so the Canvas can draw on it without changing the
            // brand's shared pin1.
            Android.Graphics.Bitmap original = ((Android.Graphics.Bitmap)brand.pin1).Copy(Android.Graphics.Bitmap.Config.Argb8888, true);
            Android.Graphics.Canvas canvas = new Android.Graphics.Canvas(original);
            Android.Graphics.Paint paint = new Android.Graphics.Paint
            {
                TextSize = dpToPx(14),
                TextAlign = Android.Graphics.Paint.Align.Center,
                AntiAlias = true
            };

            // The text baseline sits 19 dp from the top, centred one pixel left of the middle. A
            // stale price, or -1, is drawn in red.
            int dp19 = dpToPx(19);
            if (customPin.site.isPriceOld || customPin.site.price == -1)
                paint.Color = Android.Graphics.Color.Red;
            else
                paint.Color = Android.Graphics.Color.Black;

            canvas.DrawText(GetPrice(customPin.site.price), canvas.Width / 2 - 1, dp19, paint);

            try
            {
                if (MainActivity.Current.IsGoogleServicesInstalled())
                {
                    // The new icon enters the cache only here, inside the Google Play services
                    // check.
                    BitmapDescriptor gmsBmp = BitmapDescriptorFactory.FromBitmap(original);
                    pinIcons.Add(new PinIcon() { GmsBmp = gmsBmp, price = customPin.site.price, brand = customPin.site.brand, isOld = customPin.site.isPriceOld });

                    if (customPin.pin == null)
                    {
                        if ((customPin.markerOptions as MarkerOptions).Icon != gmsBmp)
                            (customPin.markerOptions as MarkerOptions).SetIcon(gmsBmp);
                    }
                    else
                    {
                        (customPin.pin as Marker).SetIcon(gmsBmp);
                    }
                }
            }
            catch (Exception e) { }
            canvas.Dispose();
        }

        private Android.Graphics.Bitmap ResizeMapIcons(Android.Graphics.Bitmap bmp, int width, int height)
        {
            Android.Graphics.Bitmap resizedBitmap = Android.Graphics.Bitmap.CreateScaledBitmap(bmp, width, height, false);
            return resizedBitmap;
        }

        private string GetPrice(int tryPrice)
        {
            // Prices are whole tenths, so 1459 shows as 145.9, using the current culture's decimal
            // separator. A price of -1 shows as N/A.
            if (tryPrice == -1)
                return "N/A";

            if (tryPrice == 0)
                return "---.-";

            return (tryPrice * 0.1D).ToString("0.0");
        }

        public class PinIcon
        {
            public BitmapDescriptor GmsBmp;
            public int price;
            public int brand;
            public bool isOld;
        }

        /// <summary>
        /// Rounds to the nearest pixel. For example, 14 dp at density 2.625 gives 36.75 + 0.5 =
        /// 37.25, which the cast turns into 37.
        /// </summary>
        public int dpToPx(int dp)
        {
            float density = Android.App.Application.Context.Resources.DisplayMetrics.Density;
            return (int)(dp * density + 0.5);
        }

        /// <summary>
        /// Does nothing without Google Play services, or when pin is not a Marker.
        /// </summary>
        public void SetAnchor(object pin, float x, float y)
        {
            if (MainActivity.Current.IsGoogleServicesInstalled())
                (pin as Marker)?.SetAnchor(x, y);
        }
    }
}
