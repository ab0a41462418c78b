/*
 * Treats a point as latitude and longitude in degrees, and computes the distance and the eight-way
 * compass heading to another point.
 */
using System;

namespace SolroNia.Models
{
    public class Location
    {
        public double lat { get; set; }
        public double lng { get; set; }

        public Location()
        {
        }

        public Location(double _lat, double _lng)
        {
            this.lat = _lat;
            this.lng = _lng;
        }

        public double DistanceTo(Location c)
        {
            // Converts degrees to radians.
            double clat = lat * 0.0174532925;
            double clng = lng * 0.0174532925;
            double destLat = c.lat * 0.0174532925;
            double dLng = c.lng * 0.0174532925 - clng;
            double a = Math.Pow(Math.Sin((destLat - clat) / 2), 2)
                    + Math.Cos(clat) * Math.Cos(destLat) *
                    Math.Pow(Math.Sin(dLng / 2), 2);
            // Haversine formula with 12740 as the Earth's diameter, so the result is in
            // kilometres.
            return 12740 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        static string[] BEARING_NAMES = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        public string DirectionTo(Location x)
        {
            // Angle measured clockwise from north, on flat degree differences.
            float direction = (float)Math.Atan2((x.lng - lng), (x.lat - lat));
            if (direction < 0) direction += (float)(2 * Math.PI);
            // Adding half a 45° sector centres each name on its heading; 350° gives 8, and %8 maps
            // that to N.
            int sector = (int)((direction + (Math.PI / 8)) / (Math.PI / 4));
            return BEARING_NAMES[sector % 8];
        }
    }
}
