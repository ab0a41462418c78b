/*
 * Holds one station row stored through SQLite-net and turns it into display-ready text, colours
 * and images for Xamarin.Forms bindings. Setters store a backing field and then raise
 * PropertyChanged under the names of the computed get... properties that read it, so bound views
 * refresh without knowing those dependencies. Distance and direction are not stored; getDistance
 * fills them on first read from Map.MyLocation.UserLocation and the loc that lat and lng keep in
 * step. Price text, age, source and colour are worked out again on every read from price,
 * priceTime and priceSource.
 */
using SQLite;
using System;
using System.ComponentModel;
using SolroNia.Models.Core;
using Xamarin.Forms;

namespace SolroNia.Models
{
    public class Site :  INotifyPropertyChanged
    {
        /// <summary>
        /// Each constant is a single bit of the flags mask, so a station can have several at once;
        /// for example flags 5 is FLAG_24HOUR plus FLAG_ATM.
        /// </summary>
        private const int FLAG_24HOUR = 1;
        private const int FLAG_SHOWERS = 2;
        private const int FLAG_ATM = 4;
        private const int FLAG_TOILETS = 8;
        private const int FLAG_HIGHFLOW = 16;
        private const int FLAG_RIGID = 32;
        private const int FLAG_GAS = 64;
        private const int FLAG_TRUCKSTOP = 128;
        private const int FLAG_CARWASH = 256;
        private const int FLAG_DISCOUNTS = 512;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Any exception thrown by a subscriber is caught and dropped here, so a setter always
        /// finishes storing its value even if a handler fails.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            try
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            catch (Exception e)
            {

            }
        }
        [PrimaryKey]
        public int id { get; set; }

        public int updatedPricesTime;

        private double _distanceToYou;
        /// <summary>
        /// Excluded from the SQLite table, so it starts at 0 after a load and getDistance treats 0
        /// as not yet computed.
        /// </summary>
        [Ignore]
        public double distanceToYou
        {
            get { return _distanceToYou; }
            set
            {
                _distanceToYou = value;
                // Only the derived display properties are raised, not distanceToYou itself,
                // because those are the names the view binds to.
                NotifyPropertyChanged("getDistance");
                NotifyPropertyChanged("hasDistance");
                NotifyPropertyChanged("getDistancePhone");
            }
        }
        string _directionToYou;
        [Ignore]
        public string directionToYou
        {
            get { return _directionToYou; }
            set
            {
                _directionToYou = value;
                NotifyPropertyChanged("getDistance");
                NotifyPropertyChanged("hasDistance");
                NotifyPropertyChanged("getDistancePhone");
            }
        }
        //name
        private string _name;
        public string name
        {
            get { return _name;}
            set { _name = value; }
        }
        public int usertime { get; set; }
        //brand
        private int _brand;
        public int brand
        {
            get { return _brand;}
            set
            {
                _brand = value;
                // getTitle and both icon properties read brand, so they must refresh along with
                // the brand text.
                NotifyPropertyChanged("getBrand");
                NotifyPropertyChanged("getTitle");
                NotifyPropertyChanged("getIconSource");
                NotifyPropertyChanged("getIconSourceLarge");
            }
        }
        public string getBrand { get { return FuelBrand.Get(brand).name; } }

        private int _price;
        public int price
        {
            get { return _price; }
            set
            {
                _price = value;
                NotifyPropertyChanged("getPrice");

            }
        }

        /// <summary>
        /// Sorting key that puts priced sites first: a positive price sorts by value, a price of 0
        /// sorts after it as 20000, and any negative price, such as -1 shown as N/A, sorts last as
        /// 30000.
        /// </summary>
        public int sortPrice
        {
            get
            {
                if (price > 0) return price;
                if (price == 0) return 20000;
                return 30000;
            }
        }

        public int nextPriceTime;
        private int _priceTime;
        public int priceTime
        {
            get { return _priceTime; }
            set {
                // Age, source text, colour and isPriceOld are all derived from this timestamp, so
                // each of them is announced.
                _priceTime = value;
                NotifyPropertyChanged("isPriceOld");
                NotifyPropertyChanged("getPriceAge");
                NotifyPropertyChanged("getPriceSource");
                NotifyPropertyChanged("getPriceColor");
            }
        }

        private int _priceSource; // 0 for crowd sourced, -1 for WA goverment regulated fuel stations, -2 for NSW goverment regulated fuel stations, -3 for QLD goverment regulated fuel stations
        public int priceSource
        {
            get { return _priceSource; }
            set { _priceSource = value; NotifyPropertyChanged("getPriceSource"); }
        }

        public string getPriceSource
        {
            get
            {
                // The source is hidden whenever the age text is empty, which happens when there is
                // no price or the price is over 30 days old.
                if (getPriceAge == "") return "";
                if (_priceSource == -1) return "Fuel Watch WA";
                if (_priceSource == -2) return "Fuel Check NSW";
                if (_priceSource == -3) return "QLD Gov't";
                return "Crowdsourced";
            }
        }

        //address
        string _address;
        public string address
        {
            get { return _address; }
            set
            {
                _address = value;
                NotifyPropertyChanged("address");
                NotifyPropertyChanged("getAddressNoPostcode");
            }
        }

        //city
        string _city;
        public string city
        {
            get { return _city; }
            set
            {
                _city = value;
                NotifyPropertyChanged("city");
                NotifyPropertyChanged("getTitle");
                NotifyPropertyChanged("getAddressNoPostcode");
            }
        }
        //state
        int _state;
        string stateAsString = "";
        public int state
        {
            get { return _state; }
            // The state name is looked up once here and cached, so getState and the address
            // strings read the cached text; it stays "" until state is first set.
            set { _state = value; stateAsString = State.Get(value).name; NotifyPropertyChanged("getState"); }
        }
        //postcode
        int _postcode;
        public int postcode
        {
            get { return _postcode; }
            set { _postcode = value; NotifyPropertyChanged("getPostcode"); }
        }
        //phone

        public bool HasNoPhone { get { return phone == null || phone.Trim().Length < 2; } }

        string _phone;
        public string phone
        {
            get { return _phone; }
            set { _phone = value; NotifyPropertyChanged("getPhone"); NotifyPropertyChanged("getPhone2"); NotifyPropertyChanged("HasNoPhone"); }
        }

        //location
        public Location loc = new Location();

        double _lat;
        public double lat
        {
            get { return _lat; }
            // loc is kept in step so that DistanceTo and DirectionTo in getDistance use the
            // current coordinates; changing lat does not raise any notification.
            set { _lat = value; loc.lat = value; }
        }
        double _lng;
        public double lng
        {
            get { return _lng; }
            set { _lng = value; loc.lng = value; }
        }

        //flags
        int _flags;
        public int flags
        {
            get { return _flags; }
            set { _flags = value; NotifyPropertyChanged("hasFlags");
                // Every name in SiteFlags.image is raised as a property name, so views bound to
                // those names refresh when the mask changes.
                for (int x = 0; x < SiteFlags.image.Length; x++)
                {
                    NotifyPropertyChanged(SiteFlags.image[x]);
                }
            }
        }

        //streetview
        public string streetView;


        //computed properties
        public string getTitle
        {
            get
            {
                // Brand 100 uses the stored name if it has more than one character, otherwise a
                // generic title with the city.
                if (brand == 100) { if (name.StrLength() > 1) return name; else return "Petrol Station " + city; }
                // For every other brand this getter also overwrites name with the brand name plus
                // city, so reading the title changes the stored name.
                name = FuelBrand.Get(brand).name + " " + city; return name;
            }
        }

        public bool hasDistance { get { return getDistance == ""? false : true; } }

        public string getDistance
        {
            get
            {
                // Without a user location no distance is shown at all, and hasDistance is then
                // false.
                if (Map.MyLocation.UserLocation != null)
                {
                    if (distanceToYou == 0)
                    {
                        // Computed once and cached; assigning through the setters raises change
                        // notifications from inside this getter, and a distance of exactly 0 is
                        // recomputed on each read.
                        distanceToYou = Map.MyLocation.UserLocation.DistanceTo(loc);
                        directionToYou = Map.MyLocation.UserLocation.DirectionTo(loc);
                    }


                    // From 10 km upward the distance is rounded to whole kilometres, below that to
                    // one decimal; for example 12.6 gives "13 km" and 3.44 gives "3.4 km".
                    return distanceToYou >= 10 ? distanceToYou.ToString("0") + " km " + directionToYou + " of you" : distanceToYou.ToString("0.0") + " km " + directionToYou + " of you";
                }

                else
                    return "";
            }
        }

        public string getDistancePhone
        {
            get
            {
                if (Map.MyLocation.UserLocation != null)
                {
                    // Unlike getDistance this never computes the values, so it shows whatever
                    // getDistance last cached.
                    return distanceToYou >= 10 ? distanceToYou.ToString("0") + " km " + directionToYou : distanceToYou.ToString("0.0") + " km " + directionToYou;
                }

                else
                    return "";
            }
        }

        /// <summary>
        /// A postcode below 1000, including the default 0, is left out instead of being printed.
        /// </summary>
        public string getAddress { get { return address + " " + city + ", " + stateAsString + " " + (postcode < 1000 ? "" : postcode.ToString("0000")); } }
        public string getAddressNoPostcode { get { return address + ", " + city; } }
        public string getStatePostcode { get { return stateAsString + " " + (postcode < 1000 ? "" : postcode.ToString("0000")); } }
        public string getState { get { return stateAsString; } }

        public string getPostcode { get { return postcode < 1000 ? "" : postcode.ToString("0000"); } }
        public string getPhone { get { return Site.FormatPhone(phone, true); } }
        public string getPhone2 { get { return Site.FormatPhone(phone, false); } }
        public static string FormatPhone(string ph, bool showNoPhone = false)
        {
            // getPhone passes true and shows "No Phone" for a missing number, while getPhone2
            // passes false and gets "".
            if (ph == null) return showNoPhone? "No Phone" : "";
            // Spaces and brackets are removed and every "+61" becomes "0", so "+61 8 1111 2222"
            // becomes "0811112222" before the length checks.
            ph = ph.Trim().Replace(" ", "").Replace("(", "").Replace(")", "").Replace("+61", "0");
            if (showNoPhone && ph.Length == 0) return "No Phone";
            if (ph.Length == 6) return ph.Substring(0, 2) + " " + ph.Substring(2, 2) + " " + ph.Substring(4, 2);
            if (ph.Length == 8) return ph.Substring(0, 4) + " " + ph.Substring(4, 4);
            if (ph.Length == 10)
            {
                // A 10-digit number starting 04, 1800, 0800 or 1300 is grouped 4-3-3, so
                // "0412345678" gives "0412 345 678"; any other 10-digit number gets its first two
                // digits in brackets, so "0811112222" gives "(08) 1111 2222".
                if (ph.StartsWith("04") || ph.StartsWith("1800") || ph.StartsWith("0800") || ph.StartsWith("1300")) return ph.Substring(0, 4) + " " + ph.Substring(4, 3) + " " + ph.Substring(7, 3);
                else return "(" + ph.Substring(0, 2) + ") " + ph.Substring(2, 4) + " " + ph.Substring(6, 4);
            }
            // Numbers of any other length are returned stripped but not grouped.
            return ph;
        }

        public ImageSource getIconSource
        {
            get
            {
                if (brand == 100) return ImageSource.FromFile("icon_other.png");
                // The file name is the brand name with spaces removed and lower-cased, so a brand
                // named "Ab Cd" loads "icon_abcd.png"; the large variant adds "L" before the
                // extension.
                return ImageSource.FromFile("icon_" + FuelBrand.Get(brand).name.Replace(" ", "").ToLower() + ".png");
            }
        }
        public ImageSource getIconSourceLarge
        {
            get
            {
                if (brand == 100) return ImageSource.FromFile("icon_otherL.png");
                return ImageSource.FromFile("icon_" + FuelBrand.Get(brand).name.Replace(" ", "").ToLower() + "L.png");
            }
        }
        public string getPrice
        {
            get
            {
                if (price == -1) return "N/A";
                if (price == 0) return "---.-";
                // The stored price is in tenths of a unit, so 1459 is shown as "145.9".
                return (price * 0.1).ToString("0.0");
            }
        }

        public string getPriceAge
        {
            get
            {
                // For priceSource -1 any price newer than Time.midnight shows "Today" before every
                // other check, even when price is 0.
                if (_priceSource == -1 && !isPriceOld) { return "Today"; }
                // diff is in seconds; for example 7300 seconds is "2 hours ago" and 90000 seconds
                // is "Yesterday", while anything from 1800 to 3599 seconds shows "1 hour ago".
                int diff = Time.UtcNow() - priceTime;
                if (price == 0 || diff / 86400 > 30) return "";
                if (diff < 1800) return "Just now";
                if (diff < 3600) return "1 hour ago";
                if (diff < 86400) return (diff / 3600) + " hours ago";
                if (diff < 86400 * 2) return "Yesterday";
                return (diff / 86400) + " days ago";
            }
        }

        public bool isPriceOld
        {
            get
            {
                // Compares the price time with Time.midnight; getPriceColor shows an old price in
                // red.
                return (priceTime < Time.midnight);
            }
        }

        public Color getPriceColor
        {
            get
            {
                if (isPriceOld) return FuelColor.Red;
                return FuelColor.DarkGrey;
            }
        }

        public bool hasFlags
        {
            get
            {
                // True when any bit is set, so it shows whether there is any facility to display.
                if (_flags > 0) return true;
                return false;
            }
        }
        public bool flag_24hour
        {
            get
            {
                return (_flags & FLAG_24HOUR) != 0;
            }
        }
        public bool flag_atm
        {
            get
            {
                return (_flags & FLAG_ATM) != 0;
            }
        }
        public bool flag_toilet
        {
            get
            {
                return (_flags & FLAG_TOILETS) != 0;
            }
        }
        public bool flag_shower
        {
            get 
            {
                return (_flags & FLAG_SHOWERS) != 0;
            }
        }
        public bool flag_hflow
        {
            get
            {
                return (_flags & FLAG_HIGHFLOW) != 0;
            }

        }

        public bool flag_gas
        {
            get
            {
                return (_flags & FLAG_GAS) != 0;
            }
        }
        public bool flag_carwash
        {
            get
            {
                return (_flags & FLAG_CARWASH) != 0;
            }
        }
        public bool flag_rigid
        {
            get
            {
                return (_flags & FLAG_RIGID) != 0;
            }
        }

        public bool flag_tstop
        {
            get
            {
                return (_flags & FLAG_TRUCKSTOP) != 0;
            }
        }
        public bool flag_discounts
        {
            get
            {
                return (_flags & FLAG_DISCOUNTS) != 0;
            }
        }

        private bool _isSelected;
        /// <summary>
        /// Only getBackgroundColor depends on selection: light grey when selected, white otherwise.
        /// </summary>
        public bool isSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                NotifyPropertyChanged("getBackgroundColor");
            }
        }
        public Color getBackgroundColor
        {
            get
            {
                if (_isSelected) return Color.FromHex("#dddddd");
                else return Color.White;
            }
        }
    }
}
