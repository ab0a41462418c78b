/*
 * A map that starts centered on a fixed position with a 3000 km radius and resolves its platform
 * controls through DependencyService. Every VisibleRegion change is forwarded to
 * MyMap.Current.MapMoved, which drives pin refreshes. IMapControls is the contract that each
 * platform implementation registers.
 */
using System;
using System.ComponentModel;
using SolroNia.Models;
using SolroNia.Models.Core;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace SolroNia.Views.Map
{
    public class MyMapGMS : Xamarin.Forms.Maps.Map
    {
        public static MyMapGMS Current;

        public readonly IMapControls IMapCon;

        public MyMapGMS() : base(MapSpan.FromCenterAndRadius(new Position(-25.2744, 133.7751),
            Distance.FromKilometers(3000)))
        {
            Current = this;

            // Resolved once here; MyMap routes nearly all camera, pin and drag calls through this
            // instance.
            IMapCon = DependencyService.Get<IMapControls>();

            PropertyChanged += this.CustomMap_PropertyChanged;

            // Pin images are loaded with an empty completion callback.
            IMapCon.LoadPinImages(() => { });
        }

        public float GetZoomLevel()
        {
            return IMapCon.GetZoomLevel();
        }

        private void CustomMap_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "VisibleRegion")
            {
                // Depends on MyMap.Current already being set, which the MyMap constructor does
                // before it creates this map.
                MyMap.Current.MapMoved();
            }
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
            void MoveMapTo(Location loc);
            void StartDragPin(Location l);
            void StopDragPin();
            Location GetDragPinLocation();
            System.Threading.Tasks.Task ShowUserLocationAsync(Location loc);
            void SetLayerStyle(int v);
        }

        #endregion
    }
}
