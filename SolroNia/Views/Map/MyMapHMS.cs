/*
 * A grid whose platform controls come from DependencyService. Its IMapControls contract takes an
 * explicit zoom in MoveMapTo and exposes GetVisibleMapSpan. MoveToRegion turns a span's center and
 * radius into that call through KMToZoom.
 */
using SolroNia.Models;
using SolroNia.Models.Map;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace SolroNia.Views.Map
{
    public class MyMapHMS : Grid
    {
        public static MyMapHMS Current;

        public readonly IMapControls IMapCon;

        public MyMapHMS()
        {
            Current = this;

            IMapCon = DependencyService.Get<IMapControls>();

            IMapCon.LoadPinImages(() =>
            {
            });
        }

        public void MoveToRegion(MapSpan mapSpan)
        {
            IMapCon.MoveMapTo(new Location(mapSpan.Center.Latitude, mapSpan.Center.Longitude), KMToZoom(mapSpan.Radius.Kilometers));
        }

        /// <summary>
        /// Converts the radius to units of 500 m, subtracts its base-2 log from 16, truncates the
        /// result and adds 1. For example, 1 km gives 2 units, which is log 1, so 15 and then 16. A
        /// radius of 8 km gives 13.
        /// </summary>
        public static double KMToZoom(double radius)
        {
            var dist = radius * 1000 / 500;
            var z = (int)(16 - Math.Log(dist) / Math.Log(2));
            return z + 1;
        }

        /// <summary>
        /// This is not an exact inverse of KMToZoom: zoom 13 gives 80000 / 8192, about 9.8 km, not
        /// the 8 km that produced 13.
        /// </summary>
        public static double ZoomToKM(double zoom)
        {
            return 40000 / Math.Pow(2, zoom) * 2;
        }

        #region platform interface

        public interface IMapControls
        {
            void DeselectPin(object annoView);
            float GetZoomLevel();
            void ZoomIn(bool animate = true);
            void LoadPinImages(Action callback);
            object AddMapPin(object pin);
            void RemoveMapPin(object pin);
            void RemoveAllMapPins();
            void SetPadding(Thickness padding);
            void MoveMapTo(Location loc, double zoom);
            void StartDragPin(Location l);
            void StopDragPin();
            Location GetDragPinLocation();
            void SetLayerStyle(int v);
            MapSpan GetVisibleMapSpan();
        }
        #endregion

    }
}
