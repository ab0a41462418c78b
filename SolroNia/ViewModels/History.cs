/*
 * Represents one refuelling record that SQLite-net stores as a table row, and also serves as the
 * binding source for that record's display. Each stored field (brand, fuel, full, time, location,
 * odometer, litres, cpl, discount, cost) raises change notices for the formatted get* properties
 * that read it, so bound text refreshes whenever a field is set. Properties marked SQLite.Ignore
 * (the economy figures, DistanceBetween and mixedFuel) are not persisted. They start at 0 or false
 * and hold values assigned after loading, which the display properties here and MyCarVM's
 * statistics read.
 */
using System;
using System.Globalization;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SolroNia.ViewModels
{
public class History : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given name. Any exception thrown by a subscriber is
        /// caught and discarded, so a failing handler does not propagate out of the setter that
        /// called this.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName)
        {
            try
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
            catch (Exception) { }
        }


        private int _id;
        /// <summary>
        /// SQLite-net assigns this key on insert because of AutoIncrement.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int id
        {
            get { return _id; }
            set
            {
                _id = value;
                NotifyPropertyChanged("id");
            }
        }

        private int _brand;
        public int brand {
            get { return _brand; }
            set
            {
                _brand = value;
                NotifyPropertyChanged("getIconSource");
                NotifyPropertyChanged("getBrand");
                NotifyPropertyChanged("getBrandWithLocation");
            }
        }

        public ImageSource getIconSource
        {
            get
            {
                // Brand code 100 is given the generic icon file. Every other code builds a file
                // name from the brand's name with spaces removed and lowercased, so a name "Ab Cd"
                // maps to icon_abcd.png.
                if (brand == 100) {
                    return ImageSource.FromFile("icon_other.png");
                }
                return ImageSource.FromFile("icon_" + Models.FuelBrand.Get(brand).name.Replace(" ","").ToLower() + ".png");
            }
        }

        private int _fuel;
        public int fuel {
            get { return _fuel; }
            set
            {
                _fuel = value;
                NotifyPropertyChanged("getFuelType");
                NotifyPropertyChanged("getFuelTypeColor");
                NotifyPropertyChanged("getFuelTypeColorBetween");
            }
        }

        private bool _full;
        public bool full {
            get { return _full; }
            set
            {
                _full = value;
                NotifyPropertyChanged("full");
                NotifyPropertyChanged("getIsFull");
                NotifyPropertyChanged("getIsPartial");
                NotifyPropertyChanged("GetDistanceBetween");
                NotifyPropertyChanged("getDistanceVisibility");
            }
        }


        /// <summary>
        /// Inverse of full, for bindings that need the negated flag.
        /// </summary>
        public bool getIsPartial
        {
            get
            {
                if (full)
                    return false;
                return true;
            }
        }

        public string getIsFull
        {
            get
            {
                if (full == false)
                    return "No";
                return "Yes";
            }
        }


        /// <summary>
        /// Date held as an eight-digit integer in year, month, day order; getDate parses it back.
        /// </summary>
        private int _time;
        public int time
        {
            get { return _time; }
            set
            {
                _time = value;
                NotifyPropertyChanged("getDate");
            }
        }

        private string _location;
        public string location
        {
            get { return _location;  }
            set
            {
                _location = value;
                NotifyPropertyChanged("getBrand");
                NotifyPropertyChanged("getBrandWithLocation");
                NotifyPropertyChanged("location");
            }
        }

        /// <summary>
        /// Reading in km at this refuel. MyCarVM subtracts neighbouring entries' readings to get
        /// distances travelled.
        /// </summary>
        private double _odometer;
        public double odometer
        {
            get { return _odometer; }
            set
            {
                _odometer = value;
                NotifyPropertyChanged("getOdometer");
                NotifyPropertyChanged("getOdometerColor");
            }
        }

        private double _litres;
        public double litres
        {
            get { return _litres;  }
            set
            {
                _litres = value;
                NotifyPropertyChanged("getLitres");
            }
        }

        /// <summary>
        /// Pump price in cents per litre before the discount; getCentsPerLitre subtracts the
        /// discount.
        /// </summary>
        private double _cpl;
        public double cpl {
            get { return _cpl; }
            set
            {
                _cpl = value;
                NotifyPropertyChanged("getCentsPerLitre");
            }
        }

        /// <summary>
        /// Links the entry to its car. It raises no change notice because no property of this class
        /// reads it.
        /// </summary>
        public int car_id { get; set; }

        private int _discount;
        public int discount {
            get { return _discount; }
            set {
                _discount = value;
                NotifyPropertyChanged("getDiscount");
                NotifyPropertyChanged("getCentsPerLitre");
                NotifyPropertyChanged("getDiscountWithoutZero");
                NotifyPropertyChanged("getIsDiscounted");
            }
        }

        /// <summary>
        /// A discount of 4 gives "(-4 c/L)". A discount of 0 still yields "(-0 c/L)";
        /// getIsDiscounted tells whether a discount applies.
        /// </summary>
        public string getDiscount
        {
            get
            {
                return "(-" + discount.ToString() + " c/L)";
            }
        }

        public bool getIsDiscounted
        {
            get
            {
                if (discount > 0)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Zero or negative discounts give empty text, so they show as blank rather than 0.
        /// </summary>
        public string getDiscountWithoutZero
        {
            get
            {
                if (discount <= 0)
                    return "";
                return discount.ToString();
            }
        }

        /// <summary>
        /// Total paid. getTotal formats it with a literal dollar sign and two decimals, so 45.5
        /// gives "$45.50".
        /// </summary>
        private double _cost;
        public double cost
        {
            get { return _cost; }
            set
            {
                _cost = value;
                NotifyPropertyChanged("getTotal");
                NotifyPropertyChanged("getTotalWithoutFormatting");
            }
        }





        public string getDate
        {
            get
            {
                // ParseExact throws FormatException when time is not a valid yyyyMMdd value,
                // including the default 0. The result is the day, the month name abbreviated in
                // the current culture, and the four-digit year.
                return DateTime.ParseExact(_time.ToString(), "yyyyMMdd", CultureInfo.InvariantCulture).ToString("d MMM yyyy");
            }
        }

        /// <summary>
        /// N0 rounds to whole km with the current culture's digit grouping; 12345.6 gives "12,346
        /// km" in an English culture.
        /// </summary>
        public string getOdometer       { get { return odometer.ToString("N0") + " km";  } }

        public string getBrand          { get { return Models.FuelBrand.Get(brand).name; } }

        public string getBrandWithLocation
        {
            get
            {
                // Location "Main St" gives "<brand> - Main St". A null or blank location gives the
                // brand name alone.
                string lName = (string.IsNullOrWhiteSpace(location)) ? "" : " - " + location;
                return Models.FuelBrand.Get(brand).name + lName;
            }
        }

        public string getFuelType
        {
            get
            {
                return Models.FuelType.Get(fuel).name;                
            }
        }

        public Color getFuelTypeColor
        {
            get
            {
                // The fuel type's color string is parsed as a hex colour for binding.
                return Color.FromHex(Models.FuelType.Get(fuel).color);
            }
        }

        public string getLitres
        {
            get
            {
                return litres.ToString("N1") + " L";
            }
        }


        /// <summary>
        /// The discount is subtracted before formatting: cpl 189.9 with discount 4 gives "185.9
        /// c/L".
        /// </summary>
        public string getCentsPerLitre                  { get { return (cpl-discount).ToString("N1") + " c/L"; } }

        public string getTotal                          { get { return cost.ToString("$0.00"); } }

        /// <summary>
        /// Uses the current culture's default number format, with no rounding or symbol.
        /// </summary>
        public string getTotalWithoutFormatting         { get { return cost.ToString(); } }


        /// <summary>
        /// The four economy figures below are not persisted and stay 0 until assigned.
        /// getShowEconomy and getKML treat a kml of 0 as "no figure", and MyCarVM skips zero values
        /// in its statistics.
        /// </summary>
        private double _kml;
        [SQLite.Ignore]
        public double kml {
            get { return _kml; }
            set { _kml = value;
                NotifyPropertyChanged("getShowEconomy");
                NotifyPropertyChanged("getKML");
            }
        }

        private double _l100;
        [SQLite.Ignore]
        public double l100 {
            get { return _l100; }
            set { _l100 = value;
                NotifyPropertyChanged("getShowEconomy");
                NotifyPropertyChanged("getKML");
            }
        }

        private double _kmDollar;
        [SQLite.Ignore]
        public double kmDollar {
            get { return _kmDollar; }
            set { _kmDollar = value;
                NotifyPropertyChanged("getShowEconomy");
                NotifyPropertyChanged("getKML");
            }
        }

        private double _dollar100;
        [SQLite.Ignore]
        public double dollar100 {
            get { return _dollar100; }
            set { _dollar100 = value;
                NotifyPropertyChanged("getShowEconomy");
                NotifyPropertyChanged("getKML");
            }
        }



        /// <summary>
        /// When true, getFuelTypeColorBetween shows grey instead of this entry's fuel colour.
        /// </summary>
        private bool _mixedFuel;
        [SQLite.Ignore]
        public bool mixedFuel {
            get { return _mixedFuel; }
            set {
                _mixedFuel = value;
                NotifyPropertyChanged("getFuelTypeColorBetween");
            }
        }


        public Color getFuelTypeColorBetween
        {
            get
            {
                if (mixedFuel)
                    return Models.Core.FuelColor.Grey;
                return Color.FromHex(Models.FuelType.Get(fuel).color);
            }
        }

        /// <summary>
        /// Visibility depends only on kml, even when getKML shows another unit. The other figures
        /// therefore appear only while kml is positive.
        /// </summary>
        public bool getShowEconomy          { get { return kml > 0; } }

        public string getKML
        {
            get
            {                
                if (kml > 0)
                {
                    // The economyStyle preference, default 0, picks the unit: 0 km/L, 1 L/100km, 2
                    // km/$, 3 $/100km. Any other value falls through to empty text. "#.00" drops a
                    // leading zero, so 0.5 gives ".50 km/L".
                    switch (Preferences.Get("economyStyle", 0))
                    {
                        case 0: return kml.ToString("#.00") + " km/L";
                        case 1: return l100.ToString("N2") + " L/100km";
                        case 2: return kmDollar.ToString("N2") + " km/$";
                        case 3: return dollar100.ToString("$0.00") + " /100km";
                    }                    
                }
                return "";
            }
        }


        /// <summary>
        /// Km travelled since the neighbouring entry; not persisted. A value of zero or less hides
        /// the label through getDistanceVisibility.
        /// </summary>
        private double _distanceBetween;
        [SQLite.Ignore]
        public double DistanceBetween
        {
            get { return _distanceBetween; }
            set
            {
                _distanceBetween = value;
                NotifyPropertyChanged("GetDistanceBetween");
                NotifyPropertyChanged("getDistanceVisibility");
            }
        }

        public string GetDistanceBetween
        {
            get
            {
                // 312.4 gives "+312 km".
                return "+" + DistanceBetween.ToString("N0") + " km";
            }
        }

        public bool getDistanceVisibility
        {
            get
            {
                return (DistanceBetween > 0);
            }
        }


        /// <summary>
        /// Selection flag. Changing it re-evaluates getBackgroundColor, which is white when
        /// unselected and a fixed grey otherwise.
        /// </summary>
        private bool _isSelected;
        public bool isSelected {
            get { return _isSelected; }
            set { _isSelected = value;
                NotifyPropertyChanged("getBackgroundColor");
            }
        }

        public Color getBackgroundColor
        {
            get
            {
                if (!_isSelected)
                    return Color.White;
                return Color.FromHex("#dddddd");
            }
        }
    }
}
