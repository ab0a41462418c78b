/*
 * Fills row 1 of GrdAdvert with an advert view unless a stored purchase value decodes to the
 * stored device id. LoadAd picks an MTAdView, with a platform ad id and an idiom-based height, on
 * every platform except UWP, and a hidden AdMobView on UWP. It then shows this view, reruns the
 * main page's size handler and, except on iOS, checks the purchase again. RefreshAd swaps out the
 * existing ad view by calling LoadAd. The remove button leads to buy, restore or promo-code
 * popups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SolroNia.Models;
using SolroNia.Models.Core;
using MarcTron.Plugin.Controls;
using SolroNia.Views.Popups;

namespace SolroNia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Advert : ContentView
    {
        /// <summary>
        /// Reads and writes the height of row 2 as an absolute GridLength, so GrdAdvert needs at
        /// least three row definitions.
        /// </summary>
        public double BottomBorder { get => GrdAdvert.RowDefinitions[2].Height.Value; set => GrdAdvert.RowDefinitions[2].Height = new GridLength(value); }
        /// <summary>
        /// Each constructor call overwrites this, so it refers to the most recently created
        /// instance.
        /// </summary>
        public static Advert Current;

        public Advert()
        {
            InitializeComponent();
            Current = this;
        }

        public void LoadAd()
        {
            string purchased = Xamarin.Essentials.Preferences.Get("purchased", "");

            // An empty stored value skips decoding; otherwise the decoded value must equal
            // Device_Id exactly.
            if (purchased.Length > 0 && Xamarin.Essentials.Preferences.Get("Device_Id", "") == Models.Core.Crypt.MyBase64Decode(purchased))
            {
                MainPage.Current?.RemoveAd();
            } else
            {
                //iOS still needs to use Admob
                if (Device.RuntimePlatform != Device.UWP)
                {
                    MTAdView Ad = new MTAdView();

                    // Platforms other than iOS and Android leave AdsId unset.
                    switch (Device.RuntimePlatform)
                    {
                        case Device.iOS:
                            Ad.AdsId = "ca-app-pub-0000000000000000/0000000000";
                            break;
                        case Device.Android:
                            Ad.AdsId = "ca-app-pub-0000000000000000/1111111111";

                            break;
                    }

                    switch (Device.Idiom)
                    {
                        // Phone and any unlisted idiom get 50; tablet and desktop get 90.
                        case TargetIdiom.Phone: Ad.HeightRequest = 50; break;
                        case TargetIdiom.Tablet: Ad.HeightRequest = 90; break;
                        case TargetIdiom.Desktop: Ad.HeightRequest = 90; break;
                        default: Ad.HeightRequest = 50; break;
                    }

                    Grid.SetRow(Ad, 1);
                    GrdAdvert.Children.Add(Ad);
                }
                else
                {
                    AdMobView AdMob = new AdMobView()
                    {
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        Size = AdMobView.Sizes.Standardbanner,
                        IsVisible = false,
                    };

                    Grid.SetRow(AdMob, 1);
                    GrdAdvert.Children.Add(AdMob);
                }

                // The advert area is shown even on UWP, where the added AdMobView itself stays
                // invisible.
                IsVisible = true;

                // Calls the page's size-change handler directly, with null event args, after the
                // ad view has been added.
                MainPage.Current?.ContentPage_SizeChanged(MainPage.Current, null);

                if (Device.RuntimePlatform != Device.iOS)
                {
                    Purchasing.CheckIfPurchased(true);
                }
            }
        }

        public void RefreshAd()
        {
            // Only the first ad view found is removed; with none present, nothing is reloaded.
            View view = GrdAdvert.Children.FirstOrDefault(x => x is AdMobView || x is MTAdView);

            if (view != null)
            {
                GrdAdvert.Children.Remove(view);

                // LoadAd repeats the purchase check, so a purchase stored since the last load
                // removes the ad instead of adding it.
                LoadAd();
            }
        }

        private void BtnRemove_Clicked(object sender, EventArgs e)
        {
            List<string> Buttons = new List<string>();
            Buttons.Add("Buy now");
            Buttons.Add("Check for existing purchase");
            Buttons.Add("Redeem promo code");

            MainPage.Current.AddPopup(new ListPopup("Remove Adverts", 
                "Permanently remove all ads for only $2.99 AUD.",
                Buttons, -1, (int button, object o) => {
                    // The button value is the index of the chosen entry in Buttons: 0 buys, 1
                    // checks an existing purchase, 2 opens code entry.
                    if (button == 0)
                    {
                        Purchasing.MakePurchase();
                    }
                    else if (button == 1)
                    {
                        Purchasing.CheckIfPurchased(false);
                    }

                    if (button == 2)
                    {
                        MainPage.Current.AddPopup(new InputPopup("Redeem Code", "Enter your 8 digit code.", "", "", 
                            true, 8, null, (int b, string s) => {
                                // Only a result of 1 acts on the text; any other value discards
                                // it.
                                if (b == 1)
                                {
                                    // A length below 8 is the only input rejected here; anything
                                    // else is passed to Downloader.CheckCode.
                                    if (s.Length < 8)
                                    {
                                        MainPage.Current.AddPopup(new QuestionPopup("Error", "Please enter a valid 8 digit code.", "Close", null, null));
                                    } else
                                    {
                                        Downloader.CheckCode(s);
                                    }
                                }
                            }));
                    }
            }));
        }
    }
}
