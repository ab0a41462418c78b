/*
 * Shows one message at a time over a page whose root content is a Grid, tracked in the shared
 * static current. Show runs on the main thread: it removes any earlier toast, adds the new one to
 * the grid, springs it in over 350 ms, waits timer milliseconds, then fades it over 250 ms and
 * removes it through Cancel.
 */
using SolroNia.Models.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views.Core
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Toast : ContentView
    {
        public const int LONG = 4000,
            SHORT = 2000;
        /// <summary>
        /// Each fade and removal step first checks against this, so a toast replaced by a newer one
        /// stops there.
        /// </summary>
        static Toast current;

        Grid grid;

        public Toast(Grid _grid, string content) {
            InitializeComponent();

            grid = _grid;
            LblCaption.Text = content;
            grid?.Children.Add(this);
        }

        public static void Show(ContentPage page, string content, int timer = SHORT) {
            Device.BeginInvokeOnMainThread(() => {
                Cancel();

                // A page whose content is not a Grid gets no toast.
                Grid parentGrid = page.Content as Grid;
                if (parentGrid != null) {
                    Toast toast = new Toast(parentGrid, content);
                    current = toast;

                    MyAnimation.Animate(toast, "Toast", x => {
                        toast.Opacity = x;
                        toast.Scale = MathEx.Lerp(0, 1, x, Easing.SpringOut);
                    }, 0, 1, 350, null, () => {
                        TaskEx.DelayRun(timer, () => {
                            if (toast == current)
                                MyAnimation.Animate(toast, "Hide", x => {
                                    toast.Opacity = x;
                                }, 1, 0, 250, Easing.Linear, () => {
                                    Device.BeginInvokeOnMainThread(() => {
                                        if (toast == current)
                                            Cancel();
                                    });
                                }, null);
                        });
                    }, null);
                }
            });
        }
        public static void Cancel() {
            if (current != null) {
                // Also clears grid so the removed toast keeps no link to the page.
                current.grid.Children.Remove(current);
                current.grid = null;
                current = null;
            }
        }

        void Frame_SizeChanged(object sender, EventArgs e) {
            // The radius is half the height, capped at 30: a 40-high frame gets 20, an 80-high
            // frame gets 30.
            double radius = Math.Min((sender as Frame).Height * 0.5f, 30);
            (sender as Frame).CornerRadius = (float)radius;
        }
    }
}
