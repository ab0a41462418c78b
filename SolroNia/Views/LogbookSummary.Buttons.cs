/*
 * Click handlers for the logbook summary: one picks the end of the date range, and two switch the
 * distance and cost legend entries on and off.
 */
using SolroNia.Models.Core;
using SolroNia.Views.Popups;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SolroNia.Views {

    public partial class LogbookSummary : ContentView {

        private void BtnDateEnd_Clicked(object sender, EventArgs e) {
            // int.MaxValue in this preference means no end date is set, and the picker then opens
            // on today.
            int lastDate = Preferences.Get("logbookDateEnd", int.MaxValue);

            if (lastDate == int.MaxValue)
                lastDate = Time.NowDay;

            DatePickerView view = new DatePickerView(lastDate, (day) => {
                // A positive day is saved, and -2 clears the end date. Both reload the current car
                // so the figures follow the new range. Any other value changes nothing.
                if (day > 0) {
                    Preferences.Set("logbookDateEnd", day);
                    LblDateEnd.Text = Time.DayToString(day);
                    Logbook.Current.LoadCar(Logbook.Current.CurrentCar, false);
                }
                else if (day == -2) {
                    Preferences.Set("logbookDateEnd", int.MaxValue);
                    LblDateEnd.Text = "Not set";
                    Logbook.Current.LoadCar(Logbook.Current.CurrentCar, false);
                }
            });
            view.ShowResetButton();
            MainPage.Current.AddPopup(view, 300);
        }

        private void BtnDistance_Clicked(object sender, EventArgs e) {
            showDistance = !showDistance;
            // Flips the legend box between full opacity and 0.2 to match the toggled flag.
            BoxDistance.Opacity = (BoxDistance.Opacity == 1) ? 0.2 : 1;
            RefreshDist();
        }

        private void BtnCost_Clicked(object sender, EventArgs e) {
            showCost = !showCost;
            BoxCost.Opacity = (BoxCost.Opacity == 1) ? 0.2 : 1;
            RefreshDist();
        }
    }
}
