/*
 * Looks up coordinates for an address, or the address for coordinates, through Xamarin.Essentials
 * geocoding and returns the first match. Null means no match, an unsupported platform or any other
 * failure, because every exception is caught and dropped.
 */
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
                var locations = await Geocoding.GetLocationsAsync(address);
                // A null result list and an empty one both give null here.
                return locations?.FirstOrDefault();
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
                var placemarks = await Geocoding.GetPlacemarksAsync(lat, lng);
                return placemarks?.FirstOrDefault();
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
