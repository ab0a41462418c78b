/*
 * Shows a date popup whose day, month and year columns are scrolling stacks of tappable labels,
 * with the chosen cell highlighted and the composed date shown in the label above. The constructor
 * builds the year and month labels once and the day labels through UpdateDayList, highlights the
 * starting date, then scrolls each column to it. Each tap updates the selected fields,
 * re-highlights its column and, for month or year, rebuilds the day column so it matches that
 * month's length. Every button reports one int to the callback and then closes the enclosing
 * PopupView.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SolroNia.Models.Core;
using SolroNia.Views.Core;

namespace SolroNia.Views.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DatePickerView : ContentView
    {
        /// <summary>
        /// Receives the result: a composed day value on Save, -1 on Cancel, -2 on Reset.
        /// </summary>
        private readonly Action<int> callback;
        /// <summary>
        /// Starting date as an int day value; zero, negative or extreme inputs are replaced by
        /// today.
        /// </summary>
        private readonly int day;
        private int selectedDay;
        private int selectedMonth;
        private int selectedYear;
        /// <summary>
        /// Year of the first year label, so a year's label index is year minus minYear.
        /// </summary>
        private int minYear;

        /// <summary>
        /// Offers years from 2000 through the current year.
        /// </summary>
        public DatePickerView(int day, Action<int> callback) : this(day, 2000, Time.GetDayYear(Time.NowDay), callback) { }

        /// <summary>
        /// Height of every label; a row's index times this gives both its layout top and the scroll
        /// offset that brings it into place.
        /// </summary>
        private readonly int rowHeight = 30;
        /// <summary>
        /// Kept as a field because UpdateDayList adds day labels after construction and every one
        /// needs this same recognizer.
        /// </summary>
        private TapGestureRecognizer TapDay = new TapGestureRecognizer();

        public DatePickerView(int day, int minYear, int maxYear, Action<int> callback)
        {
            InitializeComponent();
            this.callback = callback;

            if (Device.RuntimePlatform == Device.Android)
            {
                // Adds 60 of extra bottom room to each column on Android only.
                SclDay.Padding = new Thickness(0, 0, 0, 60);
                SclMonth.Padding = new Thickness(0, 0, 0, 60);
                SclYear.Padding = new Thickness(0, 0, 0, 60);
            }

            this.minYear = minYear;
            this.day = day > 0 ? day : Time.NowDay;
            if (this.day == int.MinValue || this.day == int.MaxValue)
                this.day = Time.NowDay;
            selectedDay = Time.GetDayDay(this.day);
            selectedMonth = Time.GetDayMonth(this.day);
            // The year is capped at the current year; a year below minYear gives a negative index,
            // so no year cell is highlighted.
            selectedYear = Math.Min(Time.GetDayYear(this.day), Time.GetDayYear(Time.NowDay));
            UpdateLabel();
            TapDay.Tapped += TapDay_Tapped;

            var TapYear = new TapGestureRecognizer();
            TapYear.Tapped += TapYear_Tapped;
            for (int i = minYear; i <= maxYear; i++)
            {
                var lblItem = new Label
                {
                    Text = i.ToString(),
                    FontSize = FuelFont.Normal,
                    TextColor = FuelColor.Black,
                    HeightRequest = rowHeight,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    BackgroundColor = Color.Default
                };
                lblItem.GestureRecognizers.Add(TapYear);
                AbsoluteLayout.SetLayoutBounds(lblItem, new Rectangle(0, (i - minYear) * rowHeight, 1, rowHeight));
                AbsoluteLayout.SetLayoutFlags(lblItem, AbsoluteLayoutFlags.WidthProportional);
                AbsYear.Children.Add(lblItem);
            }

            var TapMonth = new TapGestureRecognizer();
            TapMonth.Tapped += TapMonth_Tapped;
            for (int i = 0; i < 12; i++)
            {
                var lblItem = new Label
                {
                    Text = Time.Months[i],
                    FontSize = FuelFont.Normal,
                    TextColor = FuelColor.Black,
                    HeightRequest = rowHeight,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    BackgroundColor = Color.Default
                };
                lblItem.GestureRecognizers.Add(TapMonth);
                AbsoluteLayout.SetLayoutBounds(lblItem, new Rectangle(0, i * rowHeight, 1, rowHeight));
                AbsoluteLayout.SetLayoutFlags(lblItem, AbsoluteLayoutFlags.WidthProportional);
                AbsMonth.Children.Add(lblItem);
            }

            // Builds the day column from the capped selectedYear, so 29 February of a later leap
            // year becomes the 28th when the current year is not one.
            UpdateDayList(selectedYear, selectedMonth);

            ResetCells(AbsDay, selectedDay - 1);
            ResetCells(AbsMonth, selectedMonth - 1);
            ResetCells(AbsYear, selectedYear - minYear);
            // The scroll runs 200 ms later on the UI thread, after the constructor has returned,
            // and ScrollToAsync is not awaited. With the 60 top margin in a 150-high viewport,
            // scrolling to index*30 puts that row at 60–90, the middle band.
            Task.Run(async () =>
            {
                await Task.Delay(200);
                Device.BeginInvokeOnMainThread(() =>
                {
                    SclDay.ScrollToAsync(0, (selectedDay - 1) * rowHeight, true);
                    SclMonth.ScrollToAsync(0, (selectedMonth - 1) * rowHeight, true);
                    SclYear.ScrollToAsync(0, (selectedYear - minYear) * rowHeight, true);
                });
            });
        }

        public void ShowResetButton()
        {
            BtnReset.IsVisible = true;
            // Grows the popup by 50, the Reset row's height, so that row fits above the bottom
            // buttons.
            GrdPopup.HeightRequest = 351;
        }

        public void RequestCancel()
        {
            // Does nothing while Cancel is disabled; the null arguments are unused by the handler.
            if (BtnGridOne.IsEnabled)
                BtnCancel_Clicked(null, null);
        }

        private void TapDay_Tapped(object sender, EventArgs e)
        {
            // Day labels hold the numbers 1..n in order, so day minus one is the label's index.
            selectedDay = (sender as Label).Text.ToInt();
            ResetCells(AbsDay, selectedDay - 1);
            SclDay.ScrollToAsync(0, AbsDay.Children.IndexOf(sender as Label) * rowHeight, true);
            UpdateLabel();
        }

        private void TapMonth_Tapped(object sender, EventArgs e)
        {
            // Month labels hold names, so the month comes from the label's position instead of its
            // text.
            selectedMonth = AbsMonth.Children.IndexOf(sender as Label) + 1;
            ResetCells(AbsMonth, selectedMonth - 1);
            SclMonth.ScrollToAsync(0, (selectedMonth - 1) * rowHeight, true);
            // Changing the month can change the length of the day column and so move the selected
            // day.
            UpdateDayList(selectedYear, selectedMonth);
            UpdateLabel();
        }

        private void TapYear_Tapped(object sender, EventArgs e)
        {
            selectedYear = (sender as Label).Text.ToInt();
            ResetCells(AbsYear, selectedYear - minYear);
            SclYear.ScrollToAsync(0, AbsYear.Children.IndexOf(sender as Label) * rowHeight, true);
            UpdateDayList(selectedYear, selectedMonth);
            UpdateLabel();
        }

        /// <summary>
        /// Highlights the label at index sel and clears every other label; an index out of range
        /// leaves all cleared.
        /// </summary>
        private void ResetCells(AbsoluteLayout list, int sel)
        {
            for (var i = 0; i < list.Children.Count; i++)
            {
                (list.Children[i] as Label).BackgroundColor = i == sel ? FuelColor.Blue : Color.Default;
                (list.Children[i] as Label).TextColor = i == sel ? Color.White : FuelColor.Black;
            }
        }

        public void OnBackPressed()
        {
            // Closes the nearest PopupView ancestor, and does nothing when there is none.
            ViewFunctions.GetParentView<PopupView>(this)?.Close();
        }

        private void UpdateDayList(int year, int month)
        {
            // Trims or extends the day labels to this month's length instead of rebuilding them.
            // Example: going from March (31 days) to February 2023 (28 days) removes labels 29–31
            // and lowers a selected 31 to 28; going back to March appends 29–31 again.
            var days = DateTime.DaysInMonth(year, month);
            while (AbsDay.Children.Count > days)
                AbsDay.Children.RemoveAt(AbsDay.Children.Count - 1);
            for (int i = AbsDay.Children.Count + 1; i <= days; i++)
            {
                var lblItem = new Label
                {
                    Text = i.ToString(),
                    FontSize = FuelFont.Normal,
                    TextColor = FuelColor.Black,
                    HeightRequest = rowHeight,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    BackgroundColor = Color.Default
                };
                lblItem.GestureRecognizers.Add(TapDay);
                AbsoluteLayout.SetLayoutBounds(lblItem, new Rectangle(0, (i - 1) * rowHeight, 1, rowHeight));
                AbsoluteLayout.SetLayoutFlags(lblItem, AbsoluteLayoutFlags.WidthProportional);
                AbsDay.Children.Add(lblItem);
            }

            if (selectedDay > AbsDay.Children.Count)
                selectedDay = AbsDay.Children.Count;
            ResetCells(AbsDay, selectedDay - 1);
        }

        private void BtnCancel_Clicked(object sender, EventArgs e)
        {
            callback(-1);
            OnBackPressed();
        }

        private void BtnSave_Clicked(object sender, EventArgs e)
        {
            // Save always reports the composed date, never a sentinel code.
            callback(Time.Day(selectedDay, selectedMonth, selectedYear));
            OnBackPressed();
        }

        private void BtnClear_Clicked(object sender, EventArgs e)
        {
            callback(0);
            OnBackPressed();
        }

        private void UpdateLabel()
        {
            LblDate.Text = Time.DayToString(Time.Day(selectedDay, selectedMonth, selectedYear));
        }

        private void BtnReset_Clicked(object sender, EventArgs e)
        {
            // -2 tells the caller to reset the date, distinct from -1 for Cancel.
            callback(-2);
            OnBackPressed();
        }
    }
}
