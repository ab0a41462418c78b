using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace SolroNia.Models.Map
{
    public static class Geolocator
    {
        public static async Task<Xamarin.Essentials.Location> GetCoordinatesFromAddressAsync(string address)
        {
            try
            {
                var location = await Geocoding.GetLocationsAsync(address);
                return location?.FirstOrDefault();
            }
            catch (FeatureNotSupportedException)
            {
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static async Task<Placemark> GetAddressFromCoordinates(double lat, double lng)
        {
            try
            {
                var locs = await Geocoding.GetPlacemarksAsync(lat, lng);
                var loc = locs?.FirstOrDefault();

                if (loc != null)
                {
                    return loc;
                }
            }
            catch (FeatureNotSupportedException)
            {
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
