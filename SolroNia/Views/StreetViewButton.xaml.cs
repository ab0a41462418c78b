/*
 * Shows a floating street view button over the station popup, visible only while that popup is
 * open and the bound site has a street view value. The constructor records itself as the shared
 * instance and keeps its margins in step with the main page and the popup as either resizes.
 * LoadStreetViewAsync binds a site and fetches its street view value from the server when none is
 * stored. ShowStreetView hides the button or reloads through that method, and a click opens a
 * street view popup with the stored value.
 */
using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.Views.Core;
using SolroNia.Views.Popups;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StreetViewButton : ContentView
    {
        /// <summary>
        /// Each new instance overwrites this, so the most recently constructed button wins.
        /// </summary>
        public static StreetViewButton Current;

        public StreetViewButton()
        {
            InitializeComponent();
            Current = this;

            // MainPage.Current and StationPopup.Current must already exist, or these subscriptions
            // throw.
            MainPage.Current.SizeChanged += MainPage_SizeChanged;
            StationPopup.Current.SizeChanged += MainPage_SizeChanged;
            MainPage_SizeChanged(null, null);
        }

        private void MainPage_SizeChanged(object sender, EventArgs e)
        {
            // Centres the button's right edge over the popup, e.g. page 400 wide and popup 300
            // gives 50; equal widths give 0, so 15 is used instead.
            double marginRight = (MainPage.Current.Width - StationPopup.Current.Width) / 2 == 0 ? 15 : (MainPage.Current.Width - StationPopup.Current.Width) / 2;
            double marginBottom = StationPopup.Current.Height + 15;
            // Assigns only on change, so repeated resize events don't trigger needless layout.
            if (Margin.Right != marginRight || Margin.Bottom != marginBottom)
            {
                Margin = new Thickness(0, 0, marginRight, marginBottom);
            }
        }

        public async Task LoadStreetViewAsync(Site site)
        {
            BindingContext = site;

            if (Preferences.Get("showStreetView", true))
            {
                if (string.IsNullOrWhiteSpace(site.streetView))
                {
                    string result = await Downloader.Get(Kore.url + "streetviewcheck.php?ver=" + Kore.Ver + "&station=" + site.id.ToString());
                    // isOpen is checked after the await because the popup may have closed during
                    // the download.
                    if (!string.IsNullOrWhiteSpace(result) && result.StartsWith("<success>", StringComparison.Ordinal) && StationPopup.Current.isOpen)
                    {
                        // Drops the nine-character "<success>" prefix and caches the rest on the
                        // site, so later loads skip the request.
                        site.streetView = result.Substring(9);

                        IsVisible = true;
                        return;
                    }
                }
                else if (StationPopup.Current.isOpen)
                {
                    IsVisible = true;
                    return;
                }
            }

            // Reached when the preference is off, the request fails, or the popup is closed.
            IsVisible = false;
        }

        public void ShowStreetView(bool show)
        {
            if (show && StationPopup.Current.isOpen)
            {
                var site = BindingContext as Site;
                if (site != null)
                {
                    // Reload this
                    _ = LoadStreetViewAsync(site);
                    return;
                }
            }

            IsVisible = false;
        }

        private void FrmStreetView_Clicked(object sender, EventArgs e)
        {
            var site = BindingContext as Site;
            if (site != null && !string.IsNullOrWhiteSpace(site.streetView))
            {
                MainPage.Current.AddPopup(new StreetView(site.streetView), 1000);
            }
        }
    }
}
