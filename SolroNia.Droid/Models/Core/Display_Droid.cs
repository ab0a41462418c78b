/*
 * Reports Android display settings. UseAnimations is false when either the animator duration scale
 * or the transition animation scale is 0, and both read as 1 when unset. GetSafeZone returns zero
 * insets whatever it is passed.
 */
using SolroNia.Models.Core;
using Xamarin.Forms;

[assembly: Xamarin.Forms.Dependency(typeof(SolroNia.Droid.Models.Core.Display_Droid))]

namespace SolroNia.Droid.Models.Core
{
    public class Display_Droid : Display.IDisplay
    {
        public bool UseAnimations()
        {
            float animator = Android.Provider.Settings.Global.GetFloat(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Global.AnimatorDurationScale, 1);
            float transition = Android.Provider.Settings.Global.GetFloat(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Global.TransitionAnimationScale, 1);

            return animator > 0 && transition > 0;
        }

        public Thickness GetSafeZone(bool actual)
        {
            return new Thickness(0);
        }
    }
}
