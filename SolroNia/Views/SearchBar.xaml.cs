using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.Views.Popups;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class SearchBar:ContentView {
        public static SearchBar Current;
        private TapGestureRecognizer backgroundTap=new TapGestureRecognizer();
        private List<City> cities;
        public bool isOpen=false;

        public SearchBar() {
            InitializeComponent();
            Current=this;
            MainPage.Current.SizeChanged+=MainPage_SizeChanged;
        }

        /// <summary>
        /// Update the width based on the size of the page
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainPage_SizeChanged(object sender,EventArgs e) {
            double w=((sender as MainPage).Width);
            //Update the list height
            if(cities!=null&&cities.Count>0) {
                LstCities.HeightRequest=Math.Min(cities.Count*LstCities.RowHeight,(sender as MainPage).Height-45-30-64);
            }
            //Set the width based on whether it is open or not
            WidthRequest=(isOpen?w:-1);
            //Set the container width
            if(w<=430) {
                GrdMain.WidthRequest=Math.Min(w,430)-FrmMain.Margin.HorizontalThickness;
            } else {
                GrdMain.WidthRequest=Math.Max(340,Math.Min(w*0.45,430))-FrmMain.Margin.HorizontalThickness;
            }
        }
        /// <summary>
        /// Update the safe zone of the search bar container
        /// </summary>
        /// <param name="safeZone"></param>
        public void SetSafeZone(Thickness safeZone) {
            FrmMain.Margin=new Thickness(15+safeZone.Left,15+safeZone.Top,15+safeZone.Right,0);
            MainPage_SizeChanged(MainPage.Current,null);
        }

        /// <summary>
        /// Expand the box to make it editable
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnSearch_Tapped(object sender,EventArgs e) {
            //GrdMain must be enabled - prevents animation buildups
            if(GrdMain.IsEnabled) {
                //Disable the box from being used
                GrdMain.IsEnabled=false;
                isOpen=true;
                //Move this above all others
                MainPage.Current?.MoveViewOrder(BottomBar.Current,this);
                //Close the filter list if necessary
                if(Logbook.Current.isOpen) {
                    Logbook.Current.SlideOut();
                }
                //Setup the background tap
                backgroundTap.Tapped+=BackgroundTap_Tapped;
                //Setup the widths
                WidthRequest=MainPage.Current.Width;
                VerticalOptions=LayoutOptions.Fill;
                //Add the background tapper
                GestureRecognizers.Add(backgroundTap);
                //Fade background to make clickable
                FadeBackgroundTo(0.73,() => {
                    GrdMain.IsEnabled=true;
                    EntSearch.Focus();
                });
                //Toggle off the search button
                BtnFuel.IsVisible=BtnSearch.IsVisible=BoxSep.IsVisible=false;
                //Toggle the text entry
                EntSearch.IsVisible=EntSearch.IsEnabled=true;

                //If an existing search is there, load the results
                if(!string.IsNullOrWhiteSpace(EntSearch.Text)&&cities.Count>0) {
                    LstCities.IsVisible=true;
                    LstCities.HeightRequest=Math.Min(cities.Count*LstCities.RowHeight+1,MainPage.Current.Height-45-30);
                }
            }
        }

        /// <summary>
        /// Fade the background of the searchbar
        /// </summary>
        /// <param name="opacity"></param>
        /// <param name="call"></param>
        private void FadeBackgroundTo(double opacity,Action call) {
            MyAnimation.Animate(this,"Fade",(x) => {
                BackgroundColor=Color.FromRgba(0,0,0,x);
            },BackgroundColor.A,opacity,200,Easing.Linear,() => {
                call?.Invoke();
                return;
            });
        }

        /// <summary>
        /// Search for matching cities when a value is entered into the box
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EntSearch_TextChanged(object sender,TextChangedEventArgs e) {
            //Check if the text is empty
            if(e.NewTextValue.Trim().Length==0) {
                //Clear the previous search; not necessary but it frees memory
                LstCities.ItemsSource=null;
                LstCities.IsVisible=false;
            } else {
                //Update the cities to display
                cities=Database.GetCitiesStartingWith(e.NewTextValue.Trim());
                if(cities.Count>0) {
                    LstCities.ItemsSource=cities;
                    LstCities.IsVisible=true;
                    LstCities.HeightRequest=Math.Min(cities.Count*LstCities.RowHeight+1,MainPage.Current.Height-45-30);
                } else {
                    //Clear the previous search; not necessary but it frees memory
                    LstCities.ItemsSource=null;
                    LstCities.IsVisible=false;
                }
            }
        }

        /// <summary>
        /// Fix text not shifting when size changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EntSearch_SizeChanged(object sender,EventArgs e) {
            EntSearch.Margin=new Thickness(
                EntSearch.Margin.Left,
                (45-EntSearch.Height)/2,
                EntSearch.Margin.Right,
                (45-EntSearch.Height)/2
                );
        }

        /// <summary>
        /// Move the map to the selected city
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LstCities_ItemSelected(object sender,SelectedItemChangedEventArgs e) {
            //Check if the event was fired by the user
            if(e.SelectedItem!=null) {
                //Get the city object
                var city=e.SelectedItem as City;
                //Create a position
                Position pos=new Position(city.lat/1000000.0,city.lng/1000000.0);
                //Clear the selection
                (sender as ListView).SelectedItem=null;

                //Move the map
                TaskEx.DelayRun(200,() => {
                    SolroNia.Views.Map.MyMap.Current.MoveToRegion(MapSpan.FromCenterAndRadius(pos,Distance.FromKilometers(5)));
                });

                Close(true);
            }
        }
        /// <summary>
        /// Close the search box background tap event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BackgroundTap_Tapped(object sender,EventArgs e) {
            //GrdMain must be enabled - prevents animation buildups
            if(GrdMain.IsEnabled) {
                Close(false);
            }
        }
        /// <summary>
        /// Close and clear the search field
        /// </summary>
        /// <param name="clearSearch"></param>
        public void Close(bool clearSearch=true) {
            //Disable the box from being used
            GrdMain.IsEnabled=false;
            isOpen=false;
            //Move above all, except the search bar
            MainPage.Current?.MoveViewOrder(BottomBar.Current,-1);
            //Unfocus the box
            EntSearch.Unfocus();
            //Toggle the search button
            BtnFuel.IsVisible=BtnSearch.IsVisible=BoxSep.IsVisible=true;
            //Toggle the text entry
            EntSearch.IsVisible=EntSearch.IsEnabled=false;

            //Define if it should clear the searchbox text
            if(clearSearch) {
                EntSearch.Text="";
            }
            //Clear the list
            LstCities.IsVisible=false;
            //Fade the background out
            FadeBackgroundTo(0,() => {
                VerticalOptions=LayoutOptions.Start;
                WidthRequest=-1;
                GrdMain.IsEnabled=true;
            });
            //Remove the background tap
            GestureRecognizers.Remove(backgroundTap);
            backgroundTap.Tapped-=BackgroundTap_Tapped;
        }

        private void BtnFuel_Clicked(object sender,EventArgs e) {
            MainPage.Current.AddPopup(new ListPopup(
                        "Fuel Type",
                        "",
                        FuelType.GetOrderedListAsStrings(),
                        FuelType.GetPositionInOrderedList(FuelType.selected),
                        (i,o) => {
                            if(i>=0) {
                                FuelType.selected=FuelType.GetTypeFromName((o as ListPopup.ListItem).Name).id;
                                //Only update if its different from the last time
                                if(Preferences.Get("fuelType",1)!=FuelType.selected) {
                                    Preferences.Set("fuelType",FuelType.selected);
                                    LblFuelType.Text=(o as ListPopup.ListItem).Name;
                                    UpdatePrices();
                                }
                            }
                        }
                    ));
        }
        private void UpdatePrices() {
            //Update current price downloads
            Task.Run(async () => {
                await StationList.LoadAllSitePrices();
                //Update the bottom list
                Device.BeginInvokeOnMainThread(() => {
                    //Update the stationlist values
                    if(StationList.Current.isOpen) {
                        StationList.Current.UpdateList();
                    }
                    //Update the fuel prices
                    SolroNia.Views.Map.MyMap.Current.UpdateAllPins();
                    //Download new sites
                    Downloader.GetPrices(SolroNia.Views.Map.MyMap.Current.GetVisibleRegion().Center,
                        Math.Max(SolroNia.Views.Map.MyMap.Current.GetVisibleRegion().LatitudeDegrees,SolroNia.Views.Map.MyMap.Current.GetVisibleRegion().LongitudeDegrees)
                        );
                });
            });
        }
        public void SetFuelTypeLabel(string l) {
            Device.BeginInvokeOnMainThread(() => {
                LblFuelType.Text=l;
            });
        }
    }
}
