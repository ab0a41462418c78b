// The station list and its sort, the suburb search and the fuel type choice.
using System.IO;
using Xunit;

namespace SolroNia.Tests
{
	public class ListTests
	{
		static Phone Start(Server server, string data = null)
		{
			var phone = new Phone(server, data);
			// Only a fresh start sets GPS near -31.94,115.82 and passes the welcome. A reused
			// folder keeps its earlier state.
			if (data == null) { phone.Do("gps -31.94 115.82"); phone.Do("tap Next"); phone.Do("tap Accept"); }
			return phone;
		}

		// names in this order after the first of them
		static void InOrder(string screen, params string[] names)
		{
			// The screen is cut at the first name, then each name must be found before the next
			// one. Any missing name fails the check: a missing first name makes Substring throw,
			// and a missing later one gives -1.
			screen = screen.Substring(screen.IndexOf(names[0]));
			for (int i = 1; i < names.Length; i++)
				Assert.True(screen.IndexOf(names[i - 1]) < screen.IndexOf(names[i]), names[i - 1] + " before " + names[i] + "\n" + screen);
		}

		[Fact]
		public void ListSortsCheapestOrClosestKeepsTheChoiceAndOpensTheTappedStation()
		{
			using var server = new Server();
			string data;
			using (var phone = Start(server))
			{
				data = phone.Data;
				phone.Do("map -31.99 115.84 11.4");
				phone.Do("tap List");
				string list = phone.Show();
				Assert.Contains("Sort By Cheapest", list);
				// Cheapest is the default sort, and rows 0 to 3 appear in this order.
				InOrder(list, "row 0\n  image icon_eureka.png", "Bluegum Fremantle", "Coastal Subiaco", "row 3\n  image icon_apex.png");
				phone.Do("tap Sort By");
				phone.Do("tap Closest");
				list = phone.Show();
				Assert.Contains("Sort By Closest", list);
				// Sorted by closest from the GPS fix at -31.94,115.82, the first station is 1.1 km
				// SE.
				InOrder(list, "row 0\n  image icon_coastal.png", "\"1.1 km SE of you\"", "Apex Perth", "Eureka Cannington", "Bluegum Fremantle");
				phone.Do("tap Apex Perth");
				Assert.Contains("\"Navigate\"", phone.Show());
				// Going back from details and tapping List again shows the map with the station's
				// popup instead of the list.
				phone.Do("back");
				phone.Do("tap List");
				string map = phone.Show();
				Assert.DoesNotContain("row 0", map);
				Assert.Contains("popup StationPopup\n  image icon_apex.png\n  label \"Apex Perth\"", map);
			}
			// The Closest choice is stored as sort 1 and is still chosen after a restart on the
			// same folder.
			Assert.Contains("<int name=\"sort\" value=\"1\" />", File.ReadAllText(Path.Combine(data, "shared_prefs", "essentials.xml")));
			using var again = Start(server, data);
			again.Do("map -31.99 115.84 11.4");
			again.Do("tap List");
			Assert.Contains("Sort By Closest", again.Show());
		}

		[Fact]
		public void SearchMovesTheMapToTheSuburbAndTheBackgroundClosesIt()
		{
			using var server = new Server();
			using var phone = Start(server);
			phone.Do("tap Search");
			phone.Do("type #0 Fre");
			string screen = phone.Show();
			Assert.Contains("label \"Fremantle, WA\"", screen);
			Assert.DoesNotContain("Perth", screen);
			// Choosing the suburb moves the map to its centre at zoom 12.4 and closes the search
			// entry.
			phone.Do("tap Fremantle, WA");
			screen = phone.Show();
			Assert.Contains("map -32.05691,115.7439 zoom 12.4", screen);
			Assert.Contains("marker 1002 ", screen);
			Assert.DoesNotContain("entry #0", screen);
			phone.Do("tap Search");
			phone.Do("type #0 Syd");
			Assert.Contains("\"Sydney, NSW\"", phone.Show());
			// Tapping Graphs while the search is open only closes the search: no graph popup opens
			// and the Search button is back.
			phone.Do("tap Graphs");
			screen = phone.Show();
			Assert.DoesNotContain("Sydney", screen);
			Assert.DoesNotContain("popup", screen);
			Assert.Contains("label \"Search\"", screen);
		}

		[Fact]
		public void FuelTypeRelabelsAndReloadsPinsPopupAndList()
		{
			using var server = new Server();
			using var phone = Start(server);
			phone.Do("map -31.95 115.86 13");
			phone.Do("marker 1001");
			phone.Do("tap Unleaded 91");
			string fuels = phone.Show();
			// The fuel list opens in this order, with E10 first.
			InOrder(fuels, "popup ListPopup", "\"E10\"", "\"Unleaded 91\"", "\"Premium 95\"", "\"Premium 98\"", "\"AdBlue\"", "\"Diesel\"", "\"Biodiesel\"", "\"LPG\"", "\"Premium Diesel\"", "\"E85\"");
			phone.Do("tap LPG");
			string screen = phone.Show();
			Assert.Contains("label \"LPG\"", screen);
			// After choosing LPG, the pin, popup and list all show 104.9. Prices are fetched again
			// for fuel 5, which is also stored as fuelType.
			Assert.Contains("marker 1001 -31.9545,115.857 \"104.9\"", screen);
			Assert.Contains("label \"104.9\"\n  label \"3 days ago\"\n  label \"Crowdsourced\"", screen);
			Assert.Contains("getprices2.php fuel=5 ", server.Log);
			phone.Do("tap List");
			InOrder(phone.Show(), "row 0\n  image icon_apex.png", "104.9", "row 1");
			Assert.Contains("<int name=\"fuelType\" value=\"5\" />", File.ReadAllText(Path.Combine(phone.Data, "shared_prefs", "essentials.xml")));
		}

		[Fact]
		public void NewUserCanChooseE10()
		{
			using var server = new Server();
			using var phone = Start(server);
			phone.Do("map -33.87 151.1 11");
			phone.Do("tap Unleaded 91");
			phone.Do("tap E10");
			string screen = phone.Show();
			Assert.Contains("label \"E10\"", screen);
			// A new user can choose E10; around -33.87,151.1, station 2002 shows 179.9.
			Assert.Contains("marker 2002 -33.815,151.003 \"179.9\"", screen);
		}
	}
}
