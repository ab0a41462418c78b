/*
 * Bottom toolbar whose buttons toggle the station list and logbook panels, open a price graph
 * popup, and start the add-station flow through a confirmation popup. The constructor stores the
 * instance in the static Current field so other views can reach it, for example to swap button
 * icons through SetListImage and SetLogbookImage. SetSafeZone grows the bar by a bottom inset.
 */
using SolroNia.Models.Core;
using SolroNia.Views.Popups;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BottomBar : ContentView
    {
        /// <summary>
        /// Set in the constructor, so it holds whichever instance was built last.
        /// </summary>
        public static BottomBar Current;

        void BtnList_Clicked(object sender, EventArgs e)
        {
            // The list icon follows the panel state: a back arrow while the list is open, the list
            // icon while it is closed.
            if (StationList.Current.isOpen)
            {
                StationList.Current.SlideOut();
                ImgList.Source = "stationlist.png";
            }

            else
            {
                StationList.Current.SlideIn();
                ImgList.Source = "backarrowleft.png";
            }
        }

        void BtnGraph_Clicked(object sender, EventArgs e)
        {
            MainPage.Current.AddPopup(new PriceGraph(), 1000);
        }

        void BtnNew_Clicked(object sender, EventArgs e)
        {
            // New users have to wait three days before adding stations
            if (Time.UtcNow() - Preferences.Get("timeFirstOpened", Time.UtcNow()) < 259200)
            {
                // If timeFirstOpened was never stored, Preferences.Get returns the current time,
                // so the difference is zero and this popup is shown.
                MainPage.Current.AddPopup(new QuestionPopup("Cannot add station", "Sorry but you cannot add a new station as you're new to SolroNia. This feature will become available in a few days.", "Ok", null, null, null), -1);
                return;
            }

            double delay = 0;

            // An open station popup is hidden first, and the question popup waits 175 ms for that
            // animation; otherwise the delay stays zero.
            if (StationPopup.Current?.isOpen ?? false)
            {
                StationPopup.Current?.Hide(true);
                delay = 175; // StationPopup Hide animation
            }

            TaskEx.DelayRun((int)delay, () =>
            {
                MainPage.Current.AddPopup(new QuestionPopup("Add new station", "This will add a new station to the PUBLIC station map. Do not add your home.\nAdding an incorrect listing could result in you being banned from SolroNia.", "Back", "Continue", null, (x) =>
                    {
                        // Only a callback value of 1 opens the editor; any other value closes
                        // without action.
                        if (x == 1)
                        {
                            StationEditor editor = new StationEditor(null);
                            MainPage.Current.AddView(editor);
                            editor.AddNewStation();
                        }
                    }), -1);
            });
        }

        void BtnLogbook_Clicked(object sender, EventArgs e)
        {
            if (Logbook.Current.isOpen)
            {
                Logbook.Current.SlideOut();
            }

            else
            {
                Logbook.Current.SlideIn();
            }
        }

        public void SetListImage(bool open)
        {
            ImgList.Source = open ? "backarrowleft.png" : "stationlist.png";
        }

        public void SetLogbookImage(bool open)
        {
            ImgLogbook.Source = open ? "backarrow.png" : "logbook.png";
        }

        public void SetSafeZone(double bottom)
        {
            RowSafeZone.Height = bottom;
            // For example, a bottom inset of 34 gives a height request of 98.
            HeightRequest = 64 + bottom; // 64 is the intended height of the bottom bar
        }

        public BottomBar()
        {
            InitializeComponent();

            Current = this;
        }
    }
}
