// Model rules the jobs rest on: Crypt's site rows, Site and Price display, Location, MyCarVM statistics.
using System.Collections.Generic;
using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.ViewModels;
using Xunit;

namespace SolroNia.Tests
{
	public class ModelTests
	{
		/// <summary>
		/// State.states is static and shared across tests. It is reset here so that state id 0
		/// reads WA and id 1 reads NSW in Site address text.
		/// </summary>
		public ModelTests()
		{
			State.states = new List<State> { new State { id = 0, name = "WA", longName = "Western Australia" }, new State { id = 1, name = "NSW", longName = "New South Wales" } };
		}

		/// <summary>
		/// EncryptSite returns a row whose address and price differ from the input. DecryptSite
		/// restores that row in place. Every field matches exactly except lat and lng, which are
		/// compared only to 5 decimal places.
		/// </summary>
		[Fact]
		public void CryptSiteRowRoundTrips()
		{
			var s = new Site { id = 42, name = "Apex Perth", brand = 1, address = "12 Hay St", city = "Perth", state = 1, postcode = 6000, phone = "0892221111", lat = -31.950512, lng = 115.860458, flags = 5, price = 1899 };
			Site row = Crypt.EncryptSite(s);
			Assert.NotEqual(s.address, row.address);
			Assert.NotEqual(s.price, row.price);
			Crypt.DecryptSite(row);
			Assert.Equal(("Apex Perth", 1, "12 Hay St", "Perth", 1, 6000, "0892221111", 5, 1899), (row.name, row.brand, row.address, row.city, row.state, row.postcode, row.phone, row.flags, row.price));
			Assert.Equal(s.lat, row.lat, 5);
			Assert.Equal(s.lng, row.lng, 5);
		}

		/// <summary>
		/// Text lengths 4, 6 and 5 cover the three footer cases noted beside them.
		/// </summary>
		[Theory]
		[InlineData("Apex")]   // two footer characters
		[InlineData("Wattle")] // none
		[InlineData("Dingo")]  // one
		public void CryptTextRoundTripsWithFooters(string text)
		{
			Assert.Equal(text, Crypt.MyBase64Decode(Crypt.MyBase64Encode(text)));
		}

		/// <summary>
		/// Price is an integer ten times the shown value, so 1599 shows as 159.9. -1 shows N/A, and
		/// 0 shows a placeholder and counts as having no price.
		/// </summary>
		[Fact]
		public void PriceShowsTenthsOrMarks()
		{
			Assert.Equal("159.9", new Price { price = 1599 }.getPrice);
			Assert.Equal("N/A", new Price { price = -1 }.getPrice);
			Assert.Equal("---.-", new Price { price = 0 }.getPrice);
			Assert.False(new Price { price = 0 }.hasPrice);
		}

		/// <summary>
		/// Ages are counted in seconds back from Time.UtcNow: 60 s is Just now, 7300 s is 2 hours,
		/// 90000 s is Yesterday, and 5 days plus 10 s is 5 days ago. At 40 days getAgeAndSource is
		/// empty. Source -2 names Fuel Check NSW, joined to the age by spaced dashes. Source 7 is
		/// Crowdsourced, and source -1 reads Today even at the current time.
		/// </summary>
		[Fact]
		public void PriceAgeAndSource()
		{
			int now = Time.UtcNow();
			Assert.Equal("Just now", new Price { price = 1599, time = now - 60 }.getAge);
			Assert.Equal("2 hours ago", new Price { price = 1599, time = now - 7300 }.getAge);
			Assert.Equal("Yesterday", new Price { price = 1599, time = now - 90000 }.getAge);
			Assert.Equal("5 days ago", new Price { price = 1599, time = now - 5 * 86400 - 10 }.getAge);
			Assert.Equal("", new Price { price = 1599, time = now - 40 * 86400 }.getAgeAndSource);
			Assert.Equal("Fuel Check NSW   -   Just now", new Price { price = 1599, time = now, source = -2 }.getAgeAndSource);
			Assert.Equal("Crowdsourced", new Price { price = 1599, time = now, source = 7 }.getSource);
			Assert.Equal("Today", new Price { price = 1599, time = now, source = -1 }.getAge);
		}

		[Fact]
		public void OldPriceIsRedButNotAnUnavailableOne()
		{
			// An hour before Time.midnight makes a valid price red. A -1 price of the same age, or
			// a current price, stays dark grey.
			int old = Time.midnight - 3600;
			Assert.Equal(Xamarin.Forms.Color.Red, new Price { price = 1599, time = old }.getPriceColor);
			Assert.Equal(FuelColor.DarkGrey, new Price { price = -1, time = old }.getPriceColor);
			Assert.Equal(FuelColor.DarkGrey, new Price { price = 1599, time = Time.UtcNow() }.getPriceColor);
		}

		/// <summary>
		/// With the flag true, a +61 8 number becomes the bracketed local form and a 10-digit
		/// mobile groups 4-3-3. Spaced, short or unrecognised numbers pass through unchanged, and
		/// an empty string gives No Phone.
		/// </summary>
		[Theory]
		[InlineData("+61 8 9222 1111", "(08) 9222 1111")]
		[InlineData("0412345678", "0412 345 678")]
		[InlineData("13 13 13", "13 13 13")]
		[InlineData("9222 1111", "9222 1111")]
		[InlineData("", "No Phone")]
		[InlineData("12345", "12345")]
		public void PhoneNumbersAreGrouped(string phone, string shown)
		{
			Assert.Equal(shown, Site.FormatPhone(phone, true));
		}

		[Fact]
		public void AddressLeavesOutShortPostcodeAndOtherBrandTitle()
		{
			// Brand 100 with an empty name gives the title Petrol Station plus the city. The
			// four-digit postcode 6008 is shown, but 800 is left out, which leaves WA with its
			// trailing space.
			var s = new Site { address = "1 Main Rd", city = "Subiaco", state = 0, postcode = 6008, brand = 100, name = "" };
			Assert.Equal("1 Main Rd Subiaco, WA 6008", s.getAddress);
			s.postcode = 800;
			Assert.Equal("WA ", s.getStatePostcode);
			Assert.Equal("Petrol Station Subiaco", s.getTitle);
			Assert.Equal("Petrol Station Perth", new Site { brand = 100, city = "Perth" }.getTitle);
		}

		[Fact]
		public void LocationDistanceAndDirection()
		{
			// Perth to Sydney lands between 3270 and 3310, so DistanceTo reads as kilometres. The
			// last point is 0.45 degrees north and 0.02 west, yet still gives N, so a small
			// sideways offset adds no W.
			var perth = new Location(-31.9505, 115.8605);
			Assert.InRange(perth.DistanceTo(new Location(-33.8688, 151.2093)), 3270, 3310);
			Assert.Equal("E", perth.DirectionTo(new Location(-31.9505, 116.5)));
			Assert.Equal("S", perth.DirectionTo(new Location(-32.5, 115.8605)));
			Assert.Equal("NW", perth.DirectionTo(new Location(-31.5, 115.4)));
			Assert.Equal("N", perth.DirectionTo(new Location(-31.5, 115.84)));
		}

		/// <summary>
		/// Fills are appended to history in the given order. The tests pass them with the odometer
		/// falling.
		/// </summary>
		static MyCarVM Car(params (double odo, double litres, double cost)[] fills)
		{
			var vm = new MyCarVM();
			foreach (var f in fills) vm.history.Add(new History { odometer = f.odo, litres = f.litres, cost = f.cost });
			return vm;
		}

		[Fact]
		public void CarStatisticsUseTheGapsBetweenFills()
		{
			// The gaps are 300 and 200 km, giving a total of 500, min 200, max 300 and average
			// 250. AverageLitres is all 105 litres over the 2 gaps, which is 52.5. LitresMin and
			// CostMax come from single fills, and TotalRefills counts all 3 fills.
			MyCarVM vm = Car((1500, 40, 60), (1200, 35, 50), (1000, 30, 45));
			Assert.Equal("250 km", vm.AverageDistance);
			Assert.Equal("52.5 L", vm.AverageLitres);
			Assert.Equal("500 km", vm.TotalDistance);
			Assert.Equal("200 km", vm.DistanceMin);
			Assert.Equal("300 km", vm.DistanceMax);
			Assert.Equal("30.0 L", vm.LitresMin);
			Assert.Equal("$60.00", vm.CostMax);
			Assert.Equal("3", vm.TotalRefills);
		}

		[Fact]
		public void OneFillHasNoGap()
		{
			// A single fill has no gap, so the averages and gap extremes are empty strings while
			// TotalDistance reads 0 km.
			MyCarVM vm = Car((1500, 40, 60));
			Assert.Equal("", vm.AverageDistance);
			Assert.Equal("", vm.DistanceMin);
			Assert.Equal("", vm.DistanceMax);
			Assert.Equal("", vm.AverageLitres);
			Assert.Equal("", vm.AverageCost);
			Assert.Equal("0 km", vm.TotalDistance);
		}
	}
}
