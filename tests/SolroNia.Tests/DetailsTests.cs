// Station details from a pin's popup: prices and fresh prices, updating a price, the logbook, reporting, navigate and call.
using System;
using System.Net.Http;
using Xunit;

namespace SolroNia.Tests
{
	public class DetailsTests
	{
		/// <summary>
		/// Posts to one of the Server's admin paths to change its data before the app asks for it.
		/// EnsureSuccessStatusCode makes a refused call fail the test at once.
		/// </summary>
		static void Admin(Server server, string call)
		{
			using var http = new HttpClient();
			http.PostAsync("http://127.0.0.1:" + server.Port + call, null).Result.EnsureSuccessStatusCode();
		}

		static Phone Details(Server server, int id, string data = null, params string[] before)
		{
			// With no data folder the app starts fresh and the welcome is passed with Next and
			// Accept; a given folder is taken as already past it. The before commands, such as
			// setting GPS or the fuel type, run ahead of the map move.
			var phone = new Phone(server, data);
			if (data == null) { phone.Do("tap Next"); phone.Do("tap Accept"); }
			foreach (string c in before) phone.Do(c);
			// Ids under 2000 are opened from a map around -31.95,115.86 at zoom 13, and others
			// from around -33.87,151.1 at zoom 11, so the marker is in view.
			phone.Do(id < 2000 ? "map -31.95 115.86 13" : "map -33.87 151.1 11");
			phone.Do("marker " + id);
			phone.Do("tap More Details");
			return phone;
		}

		[Fact]
		public void DetailsShowStationPricesFlagsAndFreshPrices()
		{
			using var server = new Server();
			// The stored price 2019 is shown as 201.9, so prices are given in tenths of a cent.
			Admin(server, "/admin/price?id=1001&fuel=2&price=2019&source=-1");
			// From a GPS fix at -31.95,115.86, the station at -31.9545,115.857 is about 0.5 km
			// south and 0.3 km west, shown as 0.6 km SW.
			using var phone = Details(server, 1001, null, "gps -31.95 115.86", "tap findme.png");
			string screen = phone.Show();
			foreach (string s in new[] { "label \"Apex Perth\"", "image icon_apexL.png", "\"123 Hay Street, Perth\"", "\"WA 6000\"", "\"0.6 km SW\"",
				"\"(08) 9321 4410\"", "\"Premium 95\"\n", "\"201.9\"", "\"181.9\"\nlabel \"Tomorrow\"", "image pricedown.png", "image priceup.png" })
				Assert.Contains(s, screen);
			Assert.Contains("getstationprices2.php", server.Log);
			phone.Do("scroll 900");
			screen = phone.Show();
			foreach (string s in new[] { "\"E85\"", "image flag_24hour0.png", "image flag_atm0.png", "image flag_toilet0.png", "\"Report\"" })
				Assert.Contains(s, screen);
			Assert.DoesNotContain("flag_shower0.png", screen);
			phone.Do("tap flag_atm0.png");
			Assert.Contains("\"Has ATM\"", phone.Show());
			// Going back from details returns to the map, where the Navigate button from the
			// details page is gone.
			phone.Do("tap back_white.png");
			Assert.DoesNotContain("Navigate", phone.Show());
		}

		[Fact]
		public void UpdatedPriceIsSavedShownOnThePinAndUploaded()
		{
			using var server = new Server();
			// Tapping Unleaded 91 and then LPG switches the fuel type, so Update asks for the LPG
			// price.
			using var phone = Details(server, 1001, null, "tap Unleaded 91", "tap LPG");
			phone.Do("scroll 100");
			phone.Do("tap Update");
			Assert.Contains("Enter the price of LPG", phone.Show());
			// Letters are refused with a message before a number is accepted.
			phone.Do("type #0 abc");
			phone.Do("tap Save");
			Assert.Contains("Please enter a price", phone.Show());
			phone.Do("type #0 99.9");
			phone.Do("tap Save");
			string screen = phone.Show();
			Assert.Contains("\"99.9\"\nlabel \"Just now\"", screen);
			Assert.Contains("setprices.php station=1001 ", server.Log);
			// The price 99.9 is sent as 999 for fuel 5, in the same tenths-of-a-cent units.
			Assert.Contains("prices=5:999,", server.Log);
			phone.Do("back");
			// After going back, the map pin carries the new price.
			Assert.Contains("marker 1001 -31.9545,115.857 \"99.9\"", phone.Show());
		}

		[Fact]
		public void OfflineDetailsSayNoInternetAndThePriceIsSentOnTheNextStart()
		{
			// This server is not in a using block because it is disposed partway through the test
			// to take the app offline.
			var first = new Server();
			string data;
			using (var phone = new Phone(first))
			{
				data = phone.Data;
				foreach (string c in new[] { "tap Next", "tap Accept", "tap Unleaded 91", "tap LPG", "map -31.95 115.86 13" }) phone.Do(c);
				first.Dispose();
				phone.Do("marker 1001");
				phone.Do("tap More Details");
				Assert.Contains("\"No internet connection.\"", phone.Show());
				phone.Do("scroll 100");
				phone.Do("tap Update");
				phone.Do("type #0 101.9");
				phone.Do("tap Save");
				Assert.Contains("\"101.9\"", phone.Show());
			}
			// Nothing reached the first server, so the price is still waiting on the device in the
			// data folder.
			Assert.DoesNotContain("setprices.php", first.Log);
			using var second = new Server();
			// A new Phone on the same folder sends the waiting price during start-up, which is why
			// the log is checked inside the using block. 101.9 travels as 1019.
			using (var again = new Phone(second, data))
				Assert.Contains("setprices.php station=1001 ", second.Log);
			Assert.Contains("prices=5:1019,", second.Log);
		}

		[Fact]
		public void RecentGovernmentPriceOpensTheAgencysReportPage()
		{
			using var server = new Server();
			// A price with source -1 makes Update ask Incorrect Price? instead of opening the
			// editor. Report then opens an outside page, and nothing is uploaded.
			Admin(server, "/admin/price?id=1001&fuel=8&price=1500&source=-1");
			using var phone = Details(server, 1001);
			phone.Do("tap Update");
			Assert.Contains("Incorrect Price?", phone.Show());
			phone.Do("tap Report");
			Assert.Contains("open: https://www.fuelwatch.wa.gov.au/", phone.Output);
			Assert.DoesNotContain("setprices.php", server.Log);
		}

		[Fact]
		public void LogbookOpensPrefilledFromThePopupAndFromThePriceRow()
		{
			using var server = new Server();
			using var phone = new Phone(server);
			phone.Do("tap Next");
			phone.Do("tap Accept");
			phone.Do("map -31.95 115.86 13");
			phone.Do("marker 1001");
			phone.Do("tap + Logbook");
			string editor = phone.Show();
			// The popup's + Logbook fills the new entry with the brand, suburb, fuel type and the
			// current 185.9 price.
			foreach (string s in new[] { "Add Fuel Purchase", "text=\"Apex\"", "text=\"Perth\"", "text=\"Unleaded 91\"", "text=\"185.9\"" })
				Assert.Contains(s, editor);
			phone.Do("tap Cancel");
			phone.Do("marker 1001");
			phone.Do("tap More Details");
			phone.Do("tap + Log");
			editor = phone.Show();
			Assert.Contains("Add Fuel Purchase", editor);
			Assert.Contains("text=\"185.9\"", editor);
		}

		[Fact]
		public void ReportSendsAReasonAndAnEmptyOneNothing()
		{
			using var server = new Server();
			using var phone = Details(server, 1001);
			phone.Do("scroll 900");
			phone.Do("tap Report");
			Assert.Contains("Reporting site for removal", phone.Show());
			// The typed reason is a single space, which counts as empty and sends no
			// deletestation.php request.
			phone.Do("type #0  ");
			phone.Do("tap OK");
			Assert.DoesNotContain("deletestation.php", server.Log);
			phone.Do("tap Report");
			phone.Do("type #0 closed down");
			phone.Do("tap OK");
			Assert.Contains("deletestation.php station=1001 reason=closed down", server.Log);
			Assert.Contains("\"Report sent. Thank you!\"", phone.Show());
		}

		[Fact]
		public void NavigateAndCallFromDetailsButNoCallWithoutPhone()
		{
			using var server = new Server();
			using var phone = Details(server, 1001);
			phone.Do("tap Navigate");
			Assert.Contains("navigate: -31.9545,115.857 Apex Perth Driving", phone.Output);
			phone.Do("tap Call");
			Assert.Contains("Would you like to call number (08) 9321 4410?", phone.Show());
			phone.Do("tap Yes");
			// The number is dialled with its spaces removed.
			Assert.Contains("dial: (08)93214410", phone.Output);
			phone.Do("back");
			phone.Do("map -32.05 115.75 13");
			phone.Do("marker 1002");
			phone.Do("tap More Details");
			// Station 1002, seen from a map around -32.05,115.75, has no phone. Its button reads
			// No Phone and opens no question popup.
			phone.Do("tap No Phone");
			Assert.DoesNotContain("QuestionPopup", phone.Show());
		}
	}
}
