// Stand-in for Xamarin.Essentials Location, Geolocation (the fix the device sets) and Geocoding (over gazetteer.csv beside the program).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
	public partial class Location
	{
		public Location(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
	}

	public class FeatureNotSupportedException : NotSupportedException
	{
		public FeatureNotSupportedException(string message = null) : base(message) { }
	}

	public class FeatureNotEnabledException : InvalidOperationException
	{
		public FeatureNotEnabledException(string message = null) : base(message) { }
	}

	public class PermissionException : UnauthorizedAccessException
	{
		public PermissionException(string message = null) : base(message) { }
	}

	public enum GeolocationAccuracy { Default, Lowest, Low, Medium, High, Best }

	public class GeolocationRequest
	{
		public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout) { DesiredAccuracy = accuracy; Timeout = timeout; }
		public GeolocationAccuracy DesiredAccuracy { get; set; }
		public TimeSpan Timeout { get; set; }
	}

	public static class Geolocation
	{
		// The phone's location fix, set by the device; null = no fix (both calls then answer null, as a phone whose request times out).
		public static Location DeviceFix { get; set; }

		public static Task<Location> GetLastKnownLocationAsync() => Task.FromResult(Copy(DeviceFix));
		/// <summary>
		/// The request's accuracy and timeout are ignored, and no permission is checked here,
		/// unlike Xamarin.Essentials, which throws PermissionException when location permission has
		/// not been granted.
		/// </summary>
		public static Task<Location> GetLocationAsync(GeolocationRequest request) => Task.FromResult(Copy(DeviceFix));

		static Location Copy(Location l) => l == null ? null : new Location(l.Latitude, l.Longitude);
	}

	public class Placemark
	{
		public Location Location { get; set; }
		public string CountryName { get; set; }
		public string AdminArea { get; set; }
		public string Locality { get; set; }
		public string PostalCode { get; set; }
		public string Thoroughfare { get; set; }
		public string SubThoroughfare { get; set; }
	}

	public static class Geocoding
	{
		const double MaxReverseKm = 100;
		static readonly Dictionary<string, string> states = new Dictionary<string, string> {
			{ "WA", "Western Australia" }, { "NSW", "New South Wales" }, { "VIC", "Victoria" }, { "QLD", "Queensland" },
			{ "SA", "South Australia" }, { "TAS", "Tasmania" }, { "ACT", "Australian Capital Territory" }, { "NT", "Northern Territory" } };
		static readonly Dictionary<string, string> abbreviations = new Dictionary<string, string> {
			{ "st", "street" }, { "rd", "road" }, { "ave", "avenue" }, { "av", "avenue" }, { "hwy", "highway" }, { "tce", "terrace" },
			{ "pde", "parade" }, { "dr", "drive" }, { "blvd", "boulevard" } };
		static List<(Placemark place, HashSet<string> words)> rows;

		// forward: every word of the address (numbers aside) must be in the row; rows whose number/postcode match too come first
		public static Task<IEnumerable<Location>> GetLocationsAsync(string address)
		{
			var query = Words(address ?? "");
			var alpha = query.Where(w => !char.IsDigit(w[0])).ToList();
			var nums = query.Where(w => char.IsDigit(w[0])).ToList();
			IEnumerable<Location> found = Rows().Where(r => alpha.Count > 0 && alpha.All(r.words.Contains))
				.OrderByDescending(r => nums.Count(r.words.Contains))
				.Select(r => new Location(r.place.Location.Latitude, r.place.Location.Longitude)).ToList();
			return Task.FromResult(found);
		}

		// reverse: the nearest row, if within MaxReverseKm
		public static Task<IEnumerable<Placemark>> GetPlacemarksAsync(double latitude, double longitude)
		{
			var near = Rows().Select(r => (r.place, km: Km(latitude, longitude, r.place.Location.Latitude, r.place.Location.Longitude)))
				.Where(r => r.km <= MaxReverseKm).OrderBy(r => r.km).Take(1).Select(r => r.place).ToList();
			return Task.FromResult<IEnumerable<Placemark>>(near);
		}

		static List<string> Words(string s) => s.ToLowerInvariant().Split(new[] { ' ', ',', '\t', '\n', '/' }, StringSplitOptions.RemoveEmptyEntries)
			.Select(w => w.TrimEnd('.')).Where(w => w.Length > 0).Select(w => abbreviations.TryGetValue(w, out var full) ? full : w).ToList();

		static double Km(double lat1, double lng1, double lat2, double lng2)
		{
			double r = Math.PI / 180, dLat = (lat2 - lat1) * r, dLng = (lng2 - lng1) * r;
			double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
			return 6371 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
		}

		static List<(Placemark place, HashSet<string> words)> Rows()
		{
			lock (states)
			{
				if (rows != null) return rows;
				string file = Path.Combine(AppContext.BaseDirectory, "gazetteer.csv");
				var inv = CultureInfo.InvariantCulture;
				rows = File.ReadAllLines(file).Skip(1).Where(l => l.Trim().Length > 0).Select(l => l.Split(',')).Select(f => {
					var place = new Placemark {
						SubThoroughfare = f[0], Thoroughfare = f[1], Locality = f[2], AdminArea = states[f[3]], PostalCode = f[4], CountryName = "Australia",
						Location = new Location(double.Parse(f[5], inv), double.Parse(f[6], inv)) };
					return (place, new HashSet<string>(Words(string.Join(" ", f[0], f[1], f[2], f[3], place.AdminArea, f[4], "Australia"))));
				}).ToList();
				return rows;
			}
		}
	}
}
