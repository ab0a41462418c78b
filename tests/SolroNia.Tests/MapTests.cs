// The map on the device: zoom prompt, price pins, station popup, locate me, map settings, links to a station, street view.
using Xunit;

namespace SolroNia.Tests
{
	public class MapTests
	{
		/// <summary>
		/// Taps Next, then Accept, to get past the welcome popup, so each test starts on a bare
		/// main screen. The caller owns the returned Phone and disposes it.
		/// </summary>
		static Phone Start(Server server, string data = null, string args = "")
		{
			var phone = new Phone(server, data, args);
			phone.Do("tap Next");
			phone.Do("tap Accept");
			return phone;
		}

		/// <summary>
		/// Tapping the prompt moves the map to zoom 10 and removes the prompt. Pins show at zoom
		/// 12. Going back to zoom 8 brings the prompt back and clears every marker.
		/// </summary>
		[Fact]
		public void ZoomPromptZoomsInAndComesBackZoomedOut()
		{
			using var server = new Server();
			using var phone = Start(server);
			phone.Do("tap Zoom in to show stations!");
			string screen = phone.Show();
			Assert.Contains(" zoom 10\n", screen);
			Assert.DoesNotContain("Zoom in to show stations!", screen);
			phone.Do("map -31.95 115.86 12");
			Assert.Contains("marker 1001", phone.Show());
			phone.Do("map -31.95 115.86 8");
			screen = phone.Show();
			Assert.Contains("Zoom in to show stations!", screen);
			Assert.DoesNotContain("marker", screen);
		}

		/// <summary>
		/// The pin label is the selected fuel's price. The icon's trailing 1 or 0 follows whether
		/// that station has a price. Tapping E10 a second time reopens the picker, because the
		/// selector now shows E10's name. LPG is requested as fuel=5: 1001 shows a red price and
		/// 1003 none. In the Melbourne view, 3001 shows N/A in red.
		/// </summary>
		[Fact]
		public void PinsShowTheSelectedFuelsPricesForTheArea()
		{
			using var server = new Server();
			using var phone = Start(server);
			phone.Do("map -31.95 115.86 11");
			string screen = phone.Show();
			Assert.Contains("marker 1001 -31.9545,115.857 \"185.9\" icon=pin_apex1", screen);
			Assert.Contains("marker 1003 -31.948,115.827 \"182.9\" icon=pin_coastal1", screen);
			Assert.Contains("getprices2.php fuel=1 minLat=-32.054", server.Log);
			phone.Do("tap Unleaded 91");
			phone.Do("tap E10");
			Assert.Contains("marker 1001 -31.9545,115.857 \"\" icon=pin_apex0", phone.Show());
			phone.Do("tap E10");
			phone.Do("tap LPG");
			screen = phone.Show();
			Assert.Contains("marker 1001 -31.9545,115.857 \"104.9\" red icon=pin_apex1", screen);
			Assert.Contains("marker 1003 -31.948,115.827 \"\" icon=pin_coastal0", screen);
			Assert.Contains("getprices2.php fuel=5 ", server.Log);
			phone.Do("map -37.82 144.98 12");
			Assert.Contains("marker 3001 -37.817,144.967 \"N/A\" red icon=pin_coastal1", phone.Show());
		}

		/// <summary>
		/// Tapping a pin opens StationPopup, and a bare map tap closes it. More Details exposes
		/// Navigate, which prints coordinates, name and driving mode. It also exposes Call, which
		/// dials only after the Yes confirmation.
		/// </summary>
		[Fact]
		public void PinOpensThePopupMapTapClosesItAndDetailsNavigateAndCall()
		{
			using var server = new Server();
			using var phone = Start(server);
			phone.Do("map -31.95 115.86 12");
			phone.Do("marker 1001");
			string screen = phone.Show();
			// Each string is checked on its own, so their order on screen is not tested.
			foreach (string s in new[] { "popup StationPopup", "Apex Perth", "123 Hay Street, Perth", "\"185.9\"", "Today", "Fuel Watch WA", "flag_atm1.png" })
				Assert.Contains(s, screen);
			phone.Do("maptap");
			Assert.DoesNotContain("popup", phone.Show());
			phone.Do("marker 1001");
			phone.Do("tap More Details");
			Assert.Contains("navigate: -31.9545,115.857 Apex Perth Driving", phone.Do("tap Navigate"));
			phone.Do("tap Call");
			Assert.Contains("dial: (08)93214410", phone.Do("tap Yes"));
		}

		/// <summary>
		/// The GPS fix must be set before the locate tap. The regex allows more digits after -32.05
		/// and 115.75, since the centre may print with more precision. Station 1002's popup then
		/// shows a distance beginning with 0.5 km.
		/// </summary>
		[Fact]
		public void LocateMeMovesTheMapToTheFixAndShowsDistances()
		{
			using var server = new Server();
			using var phone = Start(server);
			phone.Do("gps -32.05 115.75");
			phone.Do("tap findme.png");
			Assert.Matches(@"map -32\.05\d*,115\.75\d* zoom 12", phone.Show());
			phone.Do("marker 1002");
			Assert.Contains("label \"0.5 km ", phone.Show());
		}

		/// <summary>
		/// The --deny-location start argument makes the same tap show the permission message
		/// without moving the map to the fix.
		/// </summary>
		[Fact]
		public void LocateMeWithoutPermissionSaysSoAndStaysPut()
		{
			using var server = new Server();
			using var phone = Start(server, null, "--deny-location");
			phone.Do("gps -32.05 115.75");
			phone.Do("tap findme.png");
			string screen = phone.Show();
			Assert.Contains("Requires location permission.", screen);
			Assert.DoesNotContain("map -32.05", screen);
		}

		/// <summary>
		/// Satellite switches the map to hybrid and puts the check mark under its label. The Street
		/// View tap here toggles the default off: the station popup then has no Street View entry,
		/// and no streetviewcheck request reaches the service.
		/// </summary>
		[Fact]
		public void MapSettingsSwitchLayerAndStreetView()
		{
			using var server = new Server();
			using var phone = Start(server);
			phone.Do("map -31.95 115.86 12");
			phone.Do("tap icon_settings.png");
			phone.Do("tap Satellite");
			string screen = phone.Show();
			Assert.Contains(" zoom 12 hybrid", screen);
			Assert.Contains("label \"Satellite\"\n  label \"✓\"", screen);
			phone.Do("tap Street View");
			phone.Do("tap Close");
			phone.Do("marker 1001");
			screen = phone.Show();
			Assert.Contains("Apex Perth", screen);
			Assert.DoesNotContain("Street View", screen);
			Assert.DoesNotContain("streetviewcheck", server.Log);
		}

		/// <summary>
		/// The using block closes the first device before the same folder is reopened with a site
		/// link. The saved Satellite choice must then hold: station 1003 is centred at zoom 10 in
		/// hybrid with its popup open.
		/// </summary>
		[Fact]
		public void LinkOnReturnOpensTheStationOnTheSavedLayer()
		{
			using var server = new Server();
			string data;
			using (var phone = Start(server))
			{
				data = phone.Data;
				phone.Do("tap icon_settings.png");
				phone.Do("tap Satellite");
			}
			using var again = new Phone(server, data, "--uri solronia://site/1003");
			string screen = again.Show();
			Assert.Contains("map -31.948,115.827 zoom 10 hybrid", screen);
			Assert.Contains("popup StationPopup", screen);
			Assert.Contains("Coastal Subiaco", screen);
		}

		/// <summary>
		/// The Street View entry opens a StreetView popup whose web view URL is built from 1001's
		/// coordinates. Station 1003 gets no entry.
		/// </summary>
		[Fact]
		public void StreetViewOnlyForStationsThatHaveOne()
		{
			using var server = new Server();
			using var phone = Start(server);
			phone.Do("map -31.95 115.86 12");
			phone.Do("marker 1001");
			Assert.Contains("\nlabel \"Street View\"", phone.Show());
			phone.Do("tap Street View");
			Assert.Contains("popup StreetView\n  label \"Street View\"\n  web https://www.google.com/maps/@?api=1&map_action=pano&viewpoint=-31.9545,115.857", phone.Show());
			phone.Do("tap Close");
			phone.Do("marker 1003");
			string screen = phone.Show();
			Assert.Contains("Coastal Subiaco", screen);
			Assert.DoesNotContain("Street View", screen);
		}
	}
}
