/*
 * Shows a two-step welcome popup: an introductory caption first, then a privacy text built from
 * bold and plain spans, with the single button relabelled "Accept". The button's label is the only
 * state that tells the two steps apart. Pressing it a second time sets the "shouldShowWelcome"
 * preference to false and plays a hide animation. Only when that animation finishes does the popup
 * remove itself from the main page and start a location lookup.
 */
using System;
using SolroNia.Models.Core;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WelcomePopup
    {
        /// <summary>
        /// Plain caption for the first step; the second step replaces it with formatted text.
        /// </summary>
        string originalText = "SolroNia is a crowdsourced database containing petrol stations and fuel prices around Australia.\n\nStation prices for WA, NSW, and QLD are provided by WA's FuelWatch, NSW Fuel Check and the QLD Government respectively. These prices are updated every 15 minutes.\nAll other stations rely on crowdsourced data which should be used as a guide only. Crowdsourced prices will show the word 'Crowdsourced' below the price on the station popup.\n\nTap 'Next' to read our Privacy Policy.";

        public WelcomePopup()
        {
            InitializeComponent();

            LblCaption.Text = originalText;

            // After a 100 ms delay, x runs from 0 to 1 over 250 ms, so the grid scales from 1.2
            // down to 1 while the opacity rises from 0 to 1.
            TaskEx.DelayRun(100, () =>
                MyAnimation.Animate(this, "Show", x =>
                {
                    GrdPopup.Scale = MathEx.Lerp(1.2, 1, x);
                    Opacity = x;
                }, 0, 1, 250, Easing.SinOut));
        }

        void BtnOne_Clicked(object sender, EventArgs e)
        {
            // The step is chosen by comparing the button label, so this string must match the
            // label assigned at the end of this method.
            if (BtnOne.Text == "Accept")
            {
                Preferences.Set("shouldShowWelcome", false);
                MyAnimation.Animate(this, "Hide", x =>
                {
                    // Multiplying x by 1.5 makes the shrink toward 0.7 run faster than the fade,
                    // reaching it at about x = 0.67.
                    GrdPopup.Scale = MathEx.Lerp(1, 0.7, x * 1.5);
                    Opacity = 1 - x;
                }, 0, 1, 250, Easing.SinIn, () =>
                {
                    // These calls sit in the completion callback so the popup stays on screen
                    // until the fade ends; the third argument is true only when
                    // MainPage.StartupUri is null.
                    MainPage.Current.RemoveView(this);
                    Models.Map.MyLocation.FindMyLocationAsync(false, false, MainPage.StartupUri == null);
                });
                return;
            }

            FormattedString fs = new FormattedString();
            fs.Spans.Add(new Span
            {
                Text = "What information do we collect?\n\n",
                FontAttributes = FontAttributes.Bold
            });
            fs.Spans.Add(new Span
            {
                Text = "· We do not collect any personal information.\n\n"
            });
            fs.Spans.Add(new Span
            {
                Text = "· We do not collect or upload location.\n\n"
            });
            fs.Spans.Add(new Span
            {
                Text = "· We do collect your unique device ID.\n"
            });
            fs.Spans.Add(new Span
            {
                Text = "This is a unique key given to each device, it does not contain any personal information.\n"
            });
            fs.Spans.Add(new Span
            {
                Text = "We use the device ID to ban particular users who repeatedly enter incorrect or misleading information.\n\n"
            });
            fs.Spans.Add(new Span
            {
                Text = "· App crashes.\n"
            });
            fs.Spans.Add(new Span
            {
                Text = "In the event of a crash, logs may be sent to help us fix and improve SolroNia. These logs do not contain any personal information.\n\n"
            });
            fs.Spans.Add(new Span
            {
                Text = "Your consent\n\n",
                FontAttributes = FontAttributes.Bold
            });
            fs.Spans.Add(new Span
            {
                Text = "· By using SolroNia, you consent to our privacy policy.\n\n"
            });
            fs.Spans.Add(new Span
            {
                Text = "Changes to our privacy policy\n\n",
                FontAttributes = FontAttributes.Bold
            });
            fs.Spans.Add(new Span
            {
                Text = "· If we decide to change this policy, we will post those changes at the link below."
            });

            // Scrolling back to the top without animation makes the policy text start at its first
            // heading, wherever the intro was scrolled.
            BtnWeb.IsVisible = true;
            LblCaption.FormattedText = fs;
            LblCaption.Margin = new Thickness(15, 0, 15, 50);
            LblTitle.Text = "Privacy Policy";
            BtnOne.Text = "Accept";
            ScrText.ScrollToAsync(0, 0, false);
        }

        /// <summary>
        /// Opens the policy page in the external browser; the returned task is not awaited.
        /// </summary>
        void Web_Tapped(object sender, EventArgs e) => Browser.OpenAsync("http://app-website.example/privacy.html");
    }
}
