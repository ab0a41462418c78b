using SolroNia.Models.Core;
using SolroNia.Views;
using SolroNia.Views.Map;
using Xamarin.Forms;

namespace SolroNia.Models.Map
{
    public class CustomMapPin : IAnimatable
    {
        // control the anchor to get it to the right spot - https://github.com/xamarin/Xamarin.Forms/issues/5391
        static readonly ICustomMapPinControls pinControls = DependencyService.Get<ICustomMapPinControls>();

        public interface ICustomMapPinControls
        {
            void UpdatePin(CustomMapPin pin);
            void SetAnchor(object pin, float x, float y);
        }

        public Site site;                  // link to site model

        
        public object pin = null;           // link to to whatever is used to create the pin in pinControls for android this is "Marker" and ios "CustomPointAnnotation"

        public object markerOptions = null; // will be MarkerOptions for android or null for ios
        public object annotationView = null;// will be AnnotationView for android or mkAnnotationView for ios

        public bool bouncing = false;      // if calling bounce then it should bounce whilst bool is true. Place bouncing = false to stop the loop

        public CustomMapPin(Site s = null)
        {
            if (s != null)
            {
                Update(s);
            }
        }

        // sets position on map and/or marker
        public void Update(Site s = null)
        {

            if (s != null)
            {
                site = s;
            }
            pinControls.UpdatePin(this);
        }

        public void Select()
        {
            if(MyMap.Current.currentlySelectedPinId != site.id)
            {
                MyMap.Current.DeselectCurrentPin(false);
            }

            MyMap.Current.currentlySelectedPinId = site.id;

            // open details menu or pop up
            if (StationDetails.Current.isOpen || StationList.Current.isOpen)
            {
                StationDetails.Current?.OpenStation(site, false);
            }
            else
            {
                StationPopup.Current?.OpenStation(site);
            }

            // move map to the pin location
            if (!StationList.Current.isOpen || (StationList.Current.isOpen && !StationList.Current.IsFullScreen()))
            {
                int delay = (StationList.Current.isOpen || StationPopup.Current.isOpen) ? 100 : 250;

                TaskEx.DelayRun(delay, () =>
                {
                    MyMap.Current.MoveMapTo(new Location(site.lat, site.lng));
                    Bounce(true);
                });
            }
        }

        public void Deselect()
        {
            if (MyMap.Current.currentlySelectedPinId == site.id)
            {
                MyMap.Current.currentlySelectedPinId = 0;
            }

            Bounce(false);

            if (Device.RuntimePlatform == Device.iOS)
            {
                MyMap.Current?.DeselectPin(annotationView);
            }
        }

        public void SetAnchor(float x, float y)
        {
            pinControls.SetAnchor(Device.RuntimePlatform == Device.iOS ? annotationView : pin, x, y);
        }

        public void Bounce(bool bounce)
        {
            if (bounce)
            {
                if (!bouncing)
                {
                    bouncing = true;

                    StartBounce();
                }
            } 
            else
            {
                bouncing = false;
            }
        }

        void StartBounce()
        {
            MyAnimation.Animate(this, "Bounce", x =>
           {
               MyAnimation.ClipTime(x, 0.0f, 0.5f, (z) => SetAnchor(0.5f, (float)SolroNia.Models.Core.MathEx.Lerp(0.95f, 1.3f, z, Easing.SinOut)));
               MyAnimation.ClipTime(x, 0.5f, 1.0f, (z) => SetAnchor(0.5f, (float)SolroNia.Models.Core.MathEx.Lerp(1.3f, 0.95f, z, Easing.SinIn)));
           }, 0, 1, 1000, null, () =>
           {

               if (pin == null)
               {
                   bouncing = false; // catch case where pin has been destroyed
               }

               if (bouncing)
               {
                   if (!this.AnimationIsRunning("Bounce")) StartBounce();
               }
               else
               {
                   SetAnchor(0.5f, 0.95f);
               }
           }, null);
        }




        // ANIMATABLE

        public void BatchBegin() { }

        public void BatchCommit() { }
    }
}
