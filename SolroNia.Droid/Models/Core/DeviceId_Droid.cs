/*
 * Gives the Android device code: the letter "a" followed by the secure ANDROID_ID setting. It is
 * read on the first call and then cached in a static field for the rest of the process.
 */
using System.Text;

[assembly: Xamarin.Forms.Dependency(typeof(SolroNia.Droid.Models.Core.DeviceId_Droid))]

namespace SolroNia.Droid.Models.Core
{
    public class DeviceId_Droid : SolroNia.Models.Core.DeviceId.IDeviceId
    {
        static string uniqueDeviceId = null;

        public string GetCode()
        {
            if (uniqueDeviceId == null)
                uniqueDeviceId = "a" + Android.Provider.Settings.Secure.GetString(MainActivity.Current.ContentResolver, Android.Provider.Settings.Secure.AndroidId);

            return uniqueDeviceId;
        }
    }
}
