/*
 * Shows a titled list in a popup and reports the user's choice through one callback. A tapped row
 * reports its index and ListItem. The buttons report -1 (close or cancel), -2 (first button) or -3
 * (third button), and every path then closes the enclosing PopupView. The constructors differ only
 * in which extra buttons they reveal before CreatePopup fills the shared items collection and
 * stores the callback. Rows repaint through ListItem change notices, and the callback waits 200 ms
 * so the new highlight can be seen.
 */
using SolroNia.Models.Core;
using SolroNia.Views.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ListPopup : ContentView
    {
        /// <summary>
        /// Row model for the list. Only Selected raises change notices, and only for its two
        /// derived colour properties, so Name raises none.
        /// </summary>
        public class ListItem : System.ComponentModel.INotifyPropertyChanged
        {
            
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Exceptions thrown by handlers are swallowed, so a failing subscriber cannot break
            /// the Selected setter.
            /// </summary>
            void NotifyPropertyChanged(string propertyName)
            {
                try
                {
                    PropertyChanged?.Invoke(this, new
                    System.ComponentModel.PropertyChangedEventArgs(propertyName));
                }
                catch { }
            }

            public string Name { get; set; }
            private bool _selected;
            public bool Selected { 
                get { 
                    return _selected;
                }
                set { 
                    // Selected itself is not announced; the notices go to the colour properties,
                    // which are recomputed from _selected.
                    _selected = value;
                    NotifyPropertyChanged("SelectedTextColor");
                    NotifyPropertyChanged("SelectedBackgroundColor");
                }
            }
            public Color SelectedTextColor
            {
                get
                {
                    return Selected ? Color.White : FuelColor.Black;
                }
            }

            public Color SelectedBackgroundColor
            {
                get
                {
                    return Selected ? FuelColor.Blue : Color.Transparent;
                }
            }
        }

        Action<int,object> callback;
        ObservableCollection<ListItem> items = new ObservableCollection<ListItem>();

        public ListPopup(string title, string caption, List<string> list, int selected, Action<int,object> callback )
        {
            InitializeComponent();

            CreatePopup(title, caption, list, selected, callback);

            // Starting top offset is 60 plus one physical pixel. ContentView_SizeChanged replaces
            // it with a value derived from the list margin.
            BoxTop.Margin = new Thickness(0, 60+Display.OnePx, 0, 0);
        }

        /// <summary>
        /// Acts like a close only while the second button is enabled, so after DisableSecond this
        /// does nothing.
        /// </summary>
        public void RequestCancel()
        {
            if (BtnSecond.IsEnabled)
            {
                BtnClose_Clicked(null, null);
            }
        }

        public ListPopup(string title, string caption, List<string> list, int selected, string secondButton, Action<int,object> callback)
        {
            InitializeComponent();

            LblFirst.Text = secondButton;
            BtnFirst.IsVisible = true;
            BoxDivider.IsVisible = true;
            // Moves the second button into column 1 with a span of 1, so the revealed first button
            // gets its own cell.
            Grid.SetColumn( BtnSecond,1);
            Grid.SetColumnSpan(BtnSecond, 1);

            CreatePopup(title, caption, list, selected, callback);
        }

        public ListPopup(string title, string caption, List<string> list, int selected, string secondButton, string thirdButton, Action<int, object> callback)
        {
            InitializeComponent();

            LblFirst.Text = secondButton;
            BtnFirst.IsVisible = true;
            BoxDivider.IsVisible = true;
            BtnThird.IsVisible = true;
            BoxThird.IsVisible = true;
            LblThird.Text = thirdButton;
            Grid.SetColumn(BtnSecond, 1);
            Grid.SetColumnSpan(BtnSecond, 1);

            CreatePopup(title, caption, list, selected, callback);
        }

        /// <summary>
        /// A selected value outside the list, such as -1, marks no row and skips the scroll. Each
        /// call appends to items, so a second call would add a second copy of the rows.
        /// </summary>
        void CreatePopup(string title, string caption, List<string> list, int selected, Action<int,object> callback)
        {
            LblTitle.Text = title;
            LblCaption.Text = caption;
            LblCaption.IsVisible = !string.IsNullOrWhiteSpace(caption);

            ListItem selectedItem =null;
            for (int i=0;i<list.Count;i++)
            {
                items.Add(new ListItem() { Name = list[i], Selected = i == selected });

                if (selected == i)
                {
                    selectedItem = items[items.Count - 1];
                }
            }

            LstList.ItemsSource = items;

            this.callback = callback;

            if (selectedItem != null)
            {
                LstList.ScrollTo(selectedItem, ScrollToPosition.MakeVisible, true);
            }
        }

        private void LstList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Disabling the grid blocks further taps and button presses while the 200 ms delay is
            // pending.
            GrdMain.IsEnabled = false;

            // Clears every row first, so only the tapped row ends up highlighted.
            foreach (var item in items)
            {
                item.Selected = false;
            }

            (e.SelectedItem as ListItem).Selected = true;

            TaskEx.DelayRun(200, () =>
            {
                // The index matches the position in the caller's list, because items was filled in
                // the same order.
                callback(e.SelectedItemIndex, e.SelectedItem);
                this.GetParentView<PopupView>()?.Close();
            });
        }

        private void BtnClose_Clicked(object sender, EventArgs e)
        {
            Close();
        }

        public void Close()
        {
            // -1 tells the caller that nothing was chosen.
            callback(-1, null);
            this.GetParentView<PopupView>()?.Close();
        }

        public void DisableSecond()
        {
            LblSecond.TextColor = Models.Core.FuelColor.Grey;
            BtnSecond.IsEnabled = false;
            BtnSecond.InputTransparent = true;
        }

        private void BtnFirst_Clicked(object sender, EventArgs e)
        {
            callback(-2, null);
            this.GetParentView<PopupView>()?.Close();
        }

        private void LblCaption_SizeChanged(object sender, EventArgs e)
        {
            // The caption's height feeds the list margin, so the layout is recomputed when the
            // caption resizes.
            ContentView_SizeChanged(null, null);
        }

        private void ContentView_SizeChanged(object sender, EventArgs e)
        {
            // Top margin is 60 plus the caption height plus 15, with the caption part at least 30:
            // a 10-high caption gives 90 and a 40-high caption gives 115. Bottom margin is 51 for
            // one button row and divider, or 101 when the third button is shown.
            LstList.Margin = new Thickness(0, 60+(LblCaption.IsVisible?Math.Max(30, LblCaption.Height+15):0), 0, BtnThird.IsVisible ? 50 + 50 + 1 : 50 + 1);

            // Keeps BoxTop aligned with the list's top edge.
            BoxTop.Margin = new Thickness(0, LstList.Margin.Top, 0, 0);
        }

        private void BtnThird_Clicked(object sender, EventArgs e)
        {
            // -3 identifies the third button, which only the three-button constructor reveals.
            callback(-3, null);
            this.GetParentView<PopupView>()?.Close();
        }
    }
}
