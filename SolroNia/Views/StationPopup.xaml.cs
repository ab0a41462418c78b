/*
 * Shows a bottom popup for the selected map site, with the popup bound to a Site through
 * BindingContext. OpenStation sets the site and calls Show unless a pin drag, the editor or the
 * details view blocks it. Show slides the frame up and closes the logbook; once its animation
 * ends, it pads the map and loads street view. Hide slides the frame down, clears the binding and
 * the map padding, and can deselect the pin. A pan gesture drags the frame and then docks it
 * through Show or Hide, and Refresh reloads the site by id from StationList.
 */
using System;
using System.Diagnostics;
using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.Views.Core;
using SolroNia.Views.Map;
using SolroNia.Views.Popups;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views {

    [XamlCompilation ( XamlCompilationOptions.Compile )]
    public partial class StationPopup : ContentView {

        /// <summary>
        /// Set in the constructor to the most recently created instance, which other views call
        /// through.
        /// </summary>
        public static StationPopup Current;
        /// <summary>
        /// True only after Show's animation completes and cleared at the start of Hide;
        /// BindingContext changes use it to choose between an animated and a direct flag-row
        /// resize.
        /// </summary>
        public bool isOpen;
        /// <summary>
        /// Frame translation captured when a pan starts, so each running update adds the total drag
        /// to this fixed start.
        /// </summary>
        private double panY;

        public StationPopup () {

            InitializeComponent ();
            Current = this;
            // Subscribed on MainPage rather than on this view, so the iOS margins follow page
            // resizes.
            MainPage.Current.SizeChanged += Current_SizeChanged;

            if ( Device.RuntimePlatform == Device.UWP ) {

                WidthRequest = 600;

            }

            // Create flag images
            for ( int i = 0; i < SiteFlags.image.Length; i++ ) {

                Image newImage = new Image {
                    Source = SiteFlags.image [i] + "1.png",
                    WidthRequest = 32,
                    HeightRequest = 32,
                    Aspect = Aspect.AspectFit
                };
                // Each flag image is visible only while the bound site's property named by the
                // same string is true.
                newImage.SetBinding ( IsVisibleProperty, SiteFlags.image [i] );
                StkFlags.Children.Add ( newImage );
            }

        }

        // Account for safe zone
        public void Current_SizeChanged ( object sender, EventArgs e ) {

            if ( Device.RuntimePlatform == Device.iOS ) {

                var safeMargins = Display.GetSafeZone ( false );
                // The larger side inset is used on both sides so the popup stays centred, and the
                // bottom inset lifts it clear of the screen edge.
                Margin = new Thickness ( Math.Max ( safeMargins.Left, safeMargins.Right ), 0, Math.Max ( safeMargins.Left, safeMargins.Right ), safeMargins.Bottom );

            }

        }

        public void Show () {

            // Called with null arguments, which the handler ignores, so the margins are current
            // before the popup appears.
            Current_SizeChanged ( null, null );

            // The street view button sits just above this popup, once it is first shown.
            if ( StreetViewButton.Current == null && Parent is Grid grid ) grid.Children.Insert ( grid.Children.IndexOf ( this ) + 1, new StreetViewButton () );

            IsVisible = true;

            if ( Logbook.Current.isOpen ) {
                Logbook.Current.SlideOut ();
            }

            // Animates from the current translation to 0 over 200 ms, so a partly dragged frame
            // springs back from wherever it was.
            MyAnimation.Animate ( FrmMain, "Show", x => FrmMain.TranslationY = x, FrmMain.TranslationY, 0, 200, Easing.SpringOut, () => {

                isOpen = true;

                if ( BindingContext is Site site ) {
                    // Bottom padding is 142 plus the flag-row height: 142 + 52 = 194 with flags,
                    // or 147 without.
                    MyMap.Current?.SetPadding ( new Thickness ( 0, 0, 0, 142 + ( site.hasFlags ? 52 : 5 ) ) );
                    StreetViewButton.Current?.LoadStreetViewAsync ( site );
                }

            });

        }

        public void Hide ( bool deselect ) {

            // Cleared before the slide-out, so a binding change during the animation sets the row
            // height directly instead of animating it.
            isOpen = false;

            StreetViewButton.Current?.ShowStreetView ( false );

            // Moves the frame 200 units down from its current position over 200 ms.
            MyAnimation.Animate ( FrmMain, "Hide", x => FrmMain.TranslationY = x, FrmMain.TranslationY, 200, 200, Easing.SinIn, () => {

                IsVisible = false;
                // Clearing the binding raises BindingContextChanged, which sets the flag row to 5
                // because isOpen is already false.
                BindingContext = null;

                MyMap.Current?.SetPadding ( new Thickness ( 0 ) );

                // BtnMore passes false, so the pin stays selected while the details view opens.
                if ( deselect ) MyMap.Current?.DeselectCurrentPin ( true );

            });

        }

        public void OpenStation ( Site site ) {

            // Marshalled to the main thread because it changes the binding and the visible UI.
            Device.BeginInvokeOnMainThread ( () => {

                BindingContext = site;

                StreetViewButton.Current?.ShowStreetView ( false );

                // The binding still updates when the popup is blocked from showing; it just isn't
                // shown.
                if ( !MyMap.Current.isDraggingPin && StationEditor.Current == null && !StationDetails.Current.isOpen ) Show ();

            });

        }

        private void BtnPhone_Clicked ( object sender, EventArgs e ) {

            // Phone numbers of four characters or fewer get no call prompt.
            if ( BindingContext is Site site && site.phone.Length > 4 ) {

                MainPage.Current.AddPopup ( new QuestionPopup ( "Phone Call", "Would you like to call number " + site.getPhone + "?", "No", "Yes", null,

                    i => {

                        if ( i == 1 ) {

                            try {

                                // Spaces, dashes and dots are removed, so "02 9876-5432" becomes
                                // "0298765432".
                                PhoneDialer.Open ( site.phone.Trim ().Replace ( " ", "" ).Replace ( "-", "" ).Replace ( ".", "" ) );

                            } catch ( Exception ) {

                                Toast.Show ( MainPage.Current, "Unable to make call.", Toast.SHORT );

                            }

                        }

                    }));

            }

        }

        private void LblPriceAge_SizeChanged ( object sender, EventArgs e ) {

            // The right margin is at least 65 and grows with the label; a label 50 wide gives
            // max(65, 80) = 80.
            StkDetails.Margin = new Thickness ( 68, 15, Math.Max ( 65, LblPriceAge.Width + 30 ), 10 );

        }

        private void StkFlags_SizeChanged ( object sender, EventArgs e ) {

            // Scrolling and the fade both turn on only when the flags plus 30 overflow the scroll
            // view; flags 300 wide in a 320 view give 330 > 320, so both are on.
            ImgRightFade.IsVisible = SclFlags.IsEnabled = StkFlags.Width + 30 > SclFlags.Width;

        }

        private void ContentView_BindingContextChanged ( object sender, EventArgs e ) {

            if ( isOpen ) {

                // The flags and divider are hidden while the row resizes and are restored in the
                // completion callback.
                SclFlags.IsVisible = BoxLine.IsVisible = false;

                MyAnimation.Animate ( GrdMain, "Expand", x => GrdMain.RowDefinitions [ 1 ].Height = x, GrdMain.RowDefinitions [ 1 ].Height.Value, ( BindingContext as Site )?.hasFlags ?? false ? 52 : 5, 100, Easing.SinIn, () => {

                    // Sets the exact target height once the animation ends.
                    GrdMain.RowDefinitions [ 1 ].Height = ( BindingContext as Site )?.hasFlags ?? false ? 52 : 5;
                    SclFlags.IsVisible = BoxLine.IsVisible = true;

                });

            } else GrdMain.RowDefinitions [ 1 ].Height = ( BindingContext as Site )?.hasFlags ?? false ? 52 : 5;

        }

        private void BtnMore_Clicked ( object sender, EventArgs e ) {

            if ( BindingContext is Site station ) {

                // The popup hides only when the details view is not full screen, and the pin stays
                // selected.
                if ( !StationDetails.Current.IsFullScreen () ) Hide ( false );

                StationDetails.Current?.OpenStation ( station, false );

            }

        }

        // Dock function
        private void PanGestureRecognizer_PanUpdated ( object sender, PanUpdatedEventArgs e  ) {

            if ( FrmMain.IsEnabled ) {

                switch ( e.StatusType ) {

                    // Started
                    case GestureStatus.Started:
                        panY = FrmMain.TranslationY;
                        break;

                    // Updated
                    case GestureStatus.Running:
                        // The total drag is added to the start position and then clamped at 0, so
                        // the frame can't rise above its open position.
                        double newY = panY + ( float ) e.TotalY;
                        FrmMain.TranslationY = Math.Max ( newY, 0 );
                        break;

                    // Ended
                    case GestureStatus.Canceled:
                    case GestureStatus.Completed:

                        // Releasing within 60 units of the open position snaps the popup back
                        // open; releasing farther down dismisses it and deselects the pin.
                        if ( FrmMain.TranslationY < 60 ) Show ();
                        else Hide ( true );

                        break;

                }

            }

        }

        public void Refresh () {

            if ( BindingContext is Site oldStation ) {

                // If no site with this id remains in the list, the popup hides and deselects the
                // pin.
                if ( StationList.GetSiteWithID ( oldStation.id ) is Site station ) {

                    OpenStation ( station );

                } else Hide ( true );

            }

        }

        private void BtnLogbook_Clicked ( object sender, EventArgs e ) {

            // The logbook entry records the currently selected fuel type along with this site's
            // current price.
            if ( BindingContext is Site station ) Logbook.Current.AddToLogbook ( new Price { fuel = FuelType.selected, station = station.id, price = station.price } );

        }

        private void BtnNavigate_Clicked ( object sender, EventArgs e ) {

            if ( BindingContext is Site station ) {

                MainPage.Current.AddPopup ( new QuestionPopup ( "Navigate", "Would you like to launch navigation?", "No", "Yes", null, async i => {

                    if ( i == 1 ) {

                        try {

                            await new Xamarin.Essentials.Location ( station.lat, station.lng ).OpenMapsAsync ( new MapLaunchOptions { NavigationMode = NavigationMode.Transit, Name = station.getTitle } );

                        } catch ( Exception ) {

                            // A failure to launch maps is only written to debug output; the user
                            // sees nothing.
                            Debug.WriteLine ( "ERROR: Unable to launch maps" );

                        }

                    }
                   
                }));

            }

        }

    }

}
