/*
 * Builds a list cell that shows a bound site's flag icons and adjusts its layout as sizes change.
 * The constructor adds one icon per SiteFlags.image entry, each with its visibility bound to the
 * same-named property of the binding context; the handlers then set the flag row's height,
 * scrolling, margins and the separator position.
 */
using SolroNia.Models;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views.Cells
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StationListCell : ContentView
    {
        public StationListCell()
        {
            // XAML master file
            InitializeComponent();

            // Object Setup
            var i = 0;
            var flagImage = new Image[SiteFlags.image.Length];

            foreach (var flag in SiteFlags.image)
            {
                // Create Image Object
                flagImage[i] = new Image
                {
                    Source = flag + "1.png",
                    WidthRequest = 32,
                    HeightRequest = 32,
                    Aspect = Aspect.AspectFit

                };

                // Set Bindings
                flagImage[i].SetBinding(IsVisibleProperty, flag);

                // Add object to Stacklayout
                StkFlags.Children.Add(flagImage[i++]);
            }

            BindingContextChanged += StationListCell_BindingContextChanged;
        }

        private void StationListCell_BindingContextChanged(object sender, EventArgs e)
        {
            // The flag row is 52 high only for a Site whose hasFlags is true; a null or non-Site
            // context collapses it to 0.
            GrdMain.RowDefinitions[1].Height = ((BindingContext as Site)?.hasFlags ?? false) ? 52 : 0;
            // Re-runs the overflow check for the new context; null arguments are fine because the
            // handler ignores them.
            StkFlags_SizeChanged(null, null);
        }

        /// <summary>
        /// The right margin clears the price-age label by 30, with a minimum of 65; e.g. a width of
        /// 50 gives 80.
        /// </summary>
        void LblPriceAge_SizeChanged(object sender, EventArgs e) => StkDetails.Margin = new Thickness(68, 15, Math.Max(65, LblPriceAge.Width + 30), 10);

        /// <summary>
        /// Scrolling and the fade image are on only when the flags plus 30 are wider than the
        /// scroll view; otherwise touches pass through.
        /// </summary>
        void StkFlags_SizeChanged(object sender, System.EventArgs e)
        {
            // Is visible?
            ImgRightFade.IsVisible = SclFlags.IsEnabled = StkFlags.Width + 30 > SclFlags.Width;

            // Is transparent?
            SclFlags.InputTransparent = !SclFlags.IsEnabled;
        }




        void GrdMain_SizeChanged(object sender, System.EventArgs e)
        {
            // Offsetting by the grid's height keeps the separator at the grid's bottom edge.
            BoxSep2.TranslationY = GrdMain.Height;
        }
    }
}
