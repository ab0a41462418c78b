/*
 * A Xamarin.Forms view holding a chosen banner size; hiding it also asks the main page, when one
 * exists, to remove the ad.
 */
using Xamarin.Forms;

namespace SolroNia.Views
{
    public class AdMobView : View
    {
        public enum Sizes
        {
            Standardbanner,
            LargeBanner,
            MediumRectangle,
            FullBanner,
            Leaderboard,
            SmartBannerPortrait
        };

        /// <summary>
        /// Six entries, one for each Sizes member in declaration order.
        /// </summary>
        public static int[] SizeValues = {50, 100, 250, 60, 90, 90};

        public Sizes Size { get; set; }

        public AdMobView()
        {

        }

        public void HideAd()
        {
            IsVisible = false;

            MainPage.Current?.RemoveAd();
        }
    }
}
