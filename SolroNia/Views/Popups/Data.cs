/*
 * Parses a fixed-layout text record into date parts, an integer price and a dollar label, and
 * derives a weekday abbreviation.
 */
using System;

namespace SolroNia.Views.Popups
{
    public class Data
    {
        public string dollars;
        public string date;
        public int year;
        public int month;
        public int day;

        public int price;
        public int row;
        public Data(string v) 
        {
            // Expects eight date digits as yyyyMMdd, then one skipped character, then the price
            // digits to the end of the string.
            year = int.Parse(v.Substring(0,4));
            month = int.Parse(v.Substring(4, 2));
            day = int.Parse(v.Substring(6, 2));
            date =day + "/"+ month;
            price = int.Parse(v.Substring(9, v.Length - 9));
            // Price is scaled by 0.001 after rounding to even, so 12345 gives 1234.5, then 1234,
            // then "$12.34".
            dollars = (Math.Round(price * 0.1) * 0.01).ToString("$0.00");
            
        }
        public string dayOfWeek 
        {
            get 
            {
                DateTime dT = new DateTime(year, month, day);
                // Three-letter enum name, e.g. "Mon".
                return dT.DayOfWeek.ToString("f").Substring(0, 3);
            }
        }
    }
}
