/*
 * Holds one station's price for one fuel type as a SQLite-net row and derives the text and colours
 * a view binds to. The price and time setters raise change events by name for the derived
 * properties, so bound views refresh. Price is stored in tenths, and time is compared with
 * Time.UtcNow() and Time.midnight. Negative sources name state feeds, and any other value counts
 * as crowdsourced.
 */
using System;
using System.ComponentModel;
using SolroNia.Models;
using SolroNia.Models.Core;
using Xamarin.Forms;
using SQLite;

namespace SolroNia.Models
{
    public class Price : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Exceptions from handlers are swallowed, so a failing binding cannot break a setter.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName)
        {
            try
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            catch { }
        }


        [PrimaryKey, AutoIncrement]     public int id { get; set; }
        public int station { get; set; }

        public int fuel { get; set; }
        public int source { get; set; }
        public int update { get; set; }

        private int _price = 0;
        public int price // backing field needed for INotifiedPropertyChanged
        {
            get { return _price; }
            set
            {
                // The names raised must match the derived property names exactly, or bound views
                // stop refreshing.
                _price = value;
                NotifyPropertyChanged("getPrice");
                NotifyPropertyChanged("hasPrice");
                NotifyPropertyChanged("getAge");
                NotifyPropertyChanged("getAgeAndSource");
                NotifyPropertyChanged("isPriceOld");
                NotifyPropertyChanged("getPriceColor");
            }
        }

        private int _time = 0;
        public int time
        {
            get { return _time; }
            set
            {
                _time = value;
                NotifyPropertyChanged("getAge");
                NotifyPropertyChanged("getAgeAndSource");
                NotifyPropertyChanged("getSource");
                NotifyPropertyChanged("isPriceOld");
                NotifyPropertyChanged("getPriceColor");
            }
        }


        public Price() { }

        public Price(int _station, int _fuel)
        {
            this.station = _station;
            this.fuel = _fuel;
        }
        public bool isSelectedFuelType
        {
            get { return (fuel == FuelType.selected); }
        }

        public string getAge
        {
            get
            {
                // A source -1 price from today shows Today instead of an age.
                if (source == -1 && isPriceOld == false) { return "Today"; }
                // Age is treated as seconds: 7200 gives 2 hours ago, 1000 gives Just now and 90000
                // gives Yesterday.
                Int32 age = Time.UtcNow() - this.time;
                // No price, or an age over 30 whole days, yields an empty string, which also
                // blanks getAgeAndSource and getSource.
                if (this.price == 0 || (age / (24 * 60 * 60)) > 30) { return ""; }
                else if (age < 30 * 60) { return "Just now"; }
                else if (age < 60 * 60) { return "1 hour ago"; }
                else if (age < 24 * 60 * 60) { return ((age / (60 * 60)).ToString()) + " hours ago"; }
                else if (age < 2 * 24 * 60 * 60) { return "Yesterday"; }
                else { return ((age / (24 * 60 * 60)).ToString()) + " days ago"; }
            }
        }

        public string getAgeAndSource
        {
            get
            {
                if (getAge == "") { return ""; }
                // Sources -1, -2 and -3 name state feeds, and any other value is labelled
                // Crowdsourced.
                if (source == -1) { return "Fuel Watch WA" + "   -   " + getAge; }
                if (source == -2) { return "Fuel Check NSW" + "   -   " + getAge; }
                if (source == -3) { return "QLD Gov't" + "   -   " + getAge; }
                return "Crowdsourced" + "   -   " + getAge;
            }
        }
        public string getSource
        {
            get
            {
                if (getAge == "") { return ""; }
                if (source == -1) { return "Fuel Watch WA"; }
                if (source == -2) { return "Fuel Check NSW"; }
                if (source == -3) { return "QLD Gov't"; }
                return "Crowdsourced";
            }
        }
        public bool isPriceOld
        {
            get
            {
                // Any time before Time.midnight counts as old.
                if (time < Time.midnight) { return true; }
                return false;
            }
        }
        public Color getPriceColor
        {
            get
            {
                // A -1 (N/A) price never shows red, while 0 and real prices do once old.
                if (isPriceOld && price >= 0) { return Color.Red; }
                return FuelColor.DarkGrey;
            }
        }
        public string getPrice
        {
            get
            {
                // -1 marks unavailable and 0 marks unknown; otherwise tenths are shown, so 1599
                // becomes 159.9.
                if (this.price == -1) { return "N/A"; }
                else if (this.price == 0) { return "---.-"; }
                else { return (price * 0.1).ToString("0.0"); }
            }
        }
        public bool hasPrice
        {
            get
            {
                // Only 0 means no price, so -1 still counts as having one.
                if (this.price == 0) { return false; }
                return true;
            }
        }
        public string getFuel
        {
            // Both fuel lookups go through FuelType.Get with the stored fuel id.
            get { return FuelType.Get(this.fuel).name; }
        }
        public Color getFuelTypeColor
        {
            get { return FuelType.Get(this.fuel).getFuelTypeColor; }
        }
    }
}
