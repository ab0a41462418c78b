/*
 * Code-behind for a view that lists the current car's history entries and lets the user edit,
 * delete or add entries and pick how fuel economy is shown. Tapping an entry opens a list popup.
 * Its callback either opens an editor for that entry or asks for confirmation before deleting it,
 * which also recalculates economy and distances. The list gets its items only through
 * SetListSource. On iOS, the list's right margin follows the main page's safe zone, recomputed on
 * every main page resize. New entries go through the shared editor instance when one exists,
 * otherwise through a new editor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.ViewModels;
using SolroNia.Views.Popups;


namespace SolroNia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LogbookHistory : ContentView
    {
        public LogbookHistory()
        {
            InitializeComponent();

            // Subscribing here means the iOS margin is recomputed on every resize of the main
            // page; SetListSource also calls this handler once before the first source is set.
            MainPage.Current.SizeChanged += MainPage_SizeChanged;
        }

        #region Event handlers

        void MainPage_SizeChanged(object sender, EventArgs e)
        {
            // Only iOS gets the safe-zone right inset; on other platforms the list keeps whatever
            // margin it already has.
            if (Device.RuntimePlatform == Device.iOS)
            {
                LstHistory.Margin = new Thickness(0, 0, Display.GetSafeZone(false).Right, 0);
            }
        }

        void LstHistory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((CollectionView)sender).SelectedItem != null)
            {
                object item = ((CollectionView)sender).SelectedItem;
                if (item is History h)
                {
                    // Outside UWP, the entry's isSelected is set true and reset to false 100 ms
                    // later.
                    if (Device.RuntimePlatform != Device.UWP)
                    {
                        h.isSelected = true;

                        TaskEx.DelayRun(100, () =>
                        {
                            h.isSelected = false;
                        });
                    }

                    List<string> items = new List<string>();
                    items.Add("Edit Entry");
                    items.Add("Delete Entry");

                    MainPage.Current.AddPopup(
                        new ListPopup(
                            "History Log",
                            "",
                            items,
                            -1,
                            (i, o) => {
                                if (i == 0) //Edit Entry
                                {
                                    MainPage.Current.AddView(new HistoryEditor(h));
                                }

                                if (i == 1) //Delete Entry
                                {
                                    MainPage.Current.AddPopup(
                                        new QuestionPopup
                                        (
                                            "Delete Entry",
                                            "Are you sure?",
                                            "No",
                                            "Yes",
                                            null,
                                            (i2) =>
                                            {
                                                // Only a result of 1 deletes; any other result
                                                // leaves the entry untouched.
                                                if (i2 == 1)
                                                {
                                                    // The entry is removed from the database and then
                                                    // from the in-memory collection. Economy and
                                                    // distances are recalculated over the remaining
                                                    // entries before the car view model refreshes its
                                                    // economy, so the totals no longer include the
                                                    // deleted entry.
                                                    Database.DeleteHistory(h);
                                                    Logbook.Current.CurrentCarVM.history.Remove(h);
                                                    Logbook.Current?.CalculateEconomy(Logbook.Current.CurrentCarVM.history);
                                                    Logbook.Current?.CalculateDistanceBetween(Logbook.Current.CurrentCarVM.history);
                                                    Logbook.Current.CurrentCarVM.UpdateEconomy();
                                                }
                                            })
                                    );
                                }

                                // Selection is cleared 100 ms later whatever option was picked, so
                                // tapping the same entry again raises SelectionChanged once more.
                                TaskEx.DelayRun(100, () =>
                                {
                                    ((CollectionView)sender).SelectedItem = null;
                                });
                            }
                            )
                    );
                }
            }
        }
        #endregion


        #region Public functions
        public void SetListSource(ObservableCollection<History> source)
        {
            // On the first assignment only, the margin handler is called directly; it never reads
            // its arguments, so passing null is harmless and the iOS inset is applied before any
            // resize occurs.
            if (LstHistory.ItemsSource == null)
            {
                MainPage_SizeChanged(MainPage.Current, null);
            }
            
            LstHistory.ItemsSource = source;
        }

        void BtnSettings_Clicked(object sender, EventArgs e)
        {
            List<string> items = new List<string>();
            items.Add("km/L");
            items.Add("L/100km");
            items.Add("km/$");
            items.Add("$/100km");

            MainPage.Current.AddPopup(
                new ListPopup(
                    "Settings",
                    "",
                    items,
                    Preferences.Get("economyStyle", 0),
                    (i, o) =>
                        {
                            // The index is stored under "economyStyle" in the list's order, e.g. 1
                            // means L/100km. Each entry then raises a change for "getKML", so
                            // bindings re-read it under the new style.
                            if (i >= 0)
                            {
                                Preferences.Set("economyStyle", i);

                                foreach (var h in Logbook.Current.CurrentCarVM.history)
                                {
                                    h.NotifyPropertyChanged("getKML");
                                }
                            }
                        }
                    )
            );
        }

        void BtnNewEntry_Clicked(object sender, EventArgs e)
        {
            // If no shared editor exists, a new empty one is added. Otherwise the existing one is
            // added only when the main page does not already hold it, and then slid in.
            if (HistoryEditor.Current == null)
            {
                MainPage.Current?.AddView(new HistoryEditor(null));
            }
            else
            {
                if (!MainPage.Current.ContainsView(HistoryEditor.Current))
                {
                    MainPage.Current?.AddView(HistoryEditor.Current);
                }
                HistoryEditor.Current.SlideIn();
            }
        }

        public void AddToLogbook(Price p)
        {
            // Unlike BtnNewEntry_Clicked, an existing editor is only prefilled here; it is neither
            // re-added nor slid in.
            if (HistoryEditor.Current == null)
            {
                HistoryEditor he = new HistoryEditor(null);
                he.PrefillWith(p);

                MainPage.Current?.AddView(he);
            }
            else
            {
                HistoryEditor.Current.PrefillWith(p);
            }
        }

        public void ScrollTo(History h)
        {
            // Scrolls so that the entry sits at the start of the visible list.
            LstHistory?.ScrollTo(h, null, ScrollToPosition.Start);
        }
        #endregion
    }
}
