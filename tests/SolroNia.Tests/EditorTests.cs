// Adding and editing stations: the three-day rule, the StationEditor's checks, pickers, flags and pin, and saving through addstation.php.
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace SolroNia.Tests
{
	public class EditorTests
	{
		// a user whose first start was four days ago, past the welcome
		static Phone Returning(Server server)
		{
			// A fresh data folder whose preferences say the app first opened 4 × 86400 = 345600
			// seconds ago with the welcome done. That is long enough to pass the wait before
			// stations can be added or edited.
			string data = Phone.NewFolder();
			Directory.CreateDirectory(Path.Combine(data, "shared_prefs"));
			int firstOpened = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 4 * 86400;
			File.WriteAllText(Path.Combine(data, "shared_prefs", "essentials.xml"),
				$"<map><int name=\"timeFirstOpened\" value=\"{firstOpened}\"/><boolean name=\"shouldShowWelcome\" value=\"false\"/></map>");
			return new Phone(server, data);
		}

		static void Admin(Server server, string call)
		{
			using var http = new HttpClient();
			http.PostAsync("http://127.0.0.1:" + server.Port + call, null).Result.EnsureSuccessStatusCode();
		}

		static string Edit(Phone phone, int id)
		{
			// Zoom 15 at station 1001's own position keeps its marker in view. The scroll brings
			// the Edit button onto the screen.
			phone.Do("map -31.9545 115.857 15");
			phone.Do("marker " + id);
			phone.Do("tap More Details");
			phone.Do("scroll 600");
			phone.Do("tap Edit");
			return phone.Show();
		}

		static string AddAt(Phone phone, string choice)
		{
			// Each addition passes through the public-map warning and the "Add new station at..."
			// choice before the editor opens.
			phone.Do("tap Station");
			Assert.Contains("This will add a new station to the PUBLIC station map", phone.Show());
			phone.Do("tap Continue");
			Assert.Contains("Add new station at...", phone.Show());
			phone.Do("tap " + choice);
			return phone.Show();
		}

		[Fact]
		public void NewUserCannotAddOrEditStations()
		{
			using var server = new Server();
			using var phone = new Phone(server);
			phone.Do("tap Next");
			phone.Do("tap Accept");
			// A new user is stopped both when adding and when editing. Ok closes the first refusal
			// so that the edit can be tried.
			phone.Do("tap Station");
			Assert.Contains("Cannot add station", phone.Show());
			phone.Do("tap Ok");
			string screen = Edit(phone, 1001);
			Assert.Contains("Cannot edit station", screen);
			Assert.DoesNotContain("Edit Site", screen);
		}

		[Fact]
		public void AddStationAtLookedUpAddressIsSavedUnderTheServicesId()
		{
			using var server = new Server();
			using var phone = Returning(server);
			AddAt(phone, "Lookup Address");
			phone.Do("type #0 210 Adelaide Terrace Perth");
			phone.Do("tap OK");
			string editor = phone.Show();
			foreach (string s in new[] { "New Site", "text=\"Other\"", "text=\"Petrol Station Perth\"", "text=\"210 Adelaide Terrace\"", "text=\"Perth\"", "text=\"WA\"", "text=\"6000\"", "marker -1000000 -31.9586,115.8722" })
				Assert.Contains(s, editor);
			// The name contains & and #, which must reach the service unchanged.
			phone.Do("type #1 Joes Fuel & Gas #2");
			phone.Do("tap Save");
			// A new station is sent with id 0 and brand 100, shown as Other. The id 3003 from the
			// service is then used for the pin at the same position.
			Assert.Contains("addstation.php id=0 brand=100 name=Joes Fuel & Gas #2 phone= street=210 Adelaide Terrace", server.Log);
			Assert.Contains("label \"Joes Fuel & Gas #2\"", phone.Show());
			phone.Do("map -31.9586 115.8722 15");
			Assert.Contains("marker 3003 -31.9586,115.8722", phone.Show());
		}

		[Fact]
		public void EditorChecksPickersFlagsAndCancel()
		{
			using var server = new Server();
			using var phone = Returning(server);
			phone.Do("gps -33.87 151.21");
			Assert.Contains("text=\"88 Pitt Street\"", AddAt(phone, "My Current Location"));
			phone.Do("tap Brand");
			phone.Do("tap Apex");
			phone.Do("tap State");
			phone.Do("tap VIC");
			// flag_atmL0 is the off state: one tap turns it on (L1) with Has ATM. Two taps on the
			// toilet flag leave it off with Removed Toilets.
			phone.Do("tap flag_atmL0.png");
			Assert.Contains("label \"Has ATM\"", phone.Show());
			phone.Do("tap flag_toiletL0.png");
			phone.Do("tap flag_toiletL1.png");
			Assert.Contains("label \"Removed Toilets\"", phone.Show());
			// A two-character street gets TOO SHORT and an empty suburb gets REQUIRED, both shown
			// after Save. The pin icon has changed to match the chosen brand.
			phone.Do("type #3 12");
			phone.Do("type #4 ");
			phone.Do("tap Save");
			string screen = phone.Show();
			foreach (string s in new[] { "text=\"Apex\"", "text=\"VIC\"", "flag_atmL1.png", "flag_toiletL0.png", "TOO SHORT", "REQUIRED", "icon=pin_apex0" })
				Assert.Contains(s, screen);
			// A street containing an emoji passes the length check, but saving gives ERROR.
			phone.Do("type #3 😀 Pitt Street");
			phone.Do("type #4 Sydney");
			phone.Do("tap Save");
			Assert.Contains("label \"ERROR\"", phone.Show());
			phone.Do("tap Cancel");
			Assert.Contains("Cancel without saving?", phone.Show());
			// A confirmed cancel removes the unsaved pin and uploads nothing.
			phone.Do("tap Yes");
			Assert.DoesNotContain("marker -1000000", phone.Show());
			Assert.DoesNotContain("addstation.php", server.Log);
		}

		[Fact]
		public void EditedStationWithMovedPinIsUploadedUnderItsId()
		{
			using var server = new Server();
			using var phone = Returning(server);
			string editor = Edit(phone, 1001);
			Assert.Contains("Edit Site", editor);
			Assert.Contains("text=\"123 Hay Street\"", editor);
			// The ten typed digits are stored formatted as (08) 9999 8888.
			phone.Do("type #2 0899998888");
			phone.Do("tap Move Map Pin");
			Assert.Contains("draggable", phone.Show());
			phone.Do("marker Move pin");
			// A pin dragged to -31.98 is about 2.8 km from the station, and that save is refused.
			// A pin at -31.9555,115.858 is about 0.15 km away and is accepted.
			phone.Do("drag -31.98 115.857");
			phone.Do("tap Save");
			Assert.Contains("Unable to Save", phone.Show());
			phone.Do("tap Back");
			phone.Do("drag -31.9555 115.858");
			// The first Save only confirms the pin, which is shown under the station's negative id
			// -1001. The second Save uploads the edit under id 1001, with WA sent as state 0.
			phone.Do("tap Save");
			Assert.Contains("marker -1001 -31.9555,115.858", phone.Show());
			phone.Do("tap Save");
			Assert.Contains("addstation.php id=1001 brand=1 name=Apex Perth phone=(08) 9999 8888 street=123 Hay Street suburb=Perth state=0 pcode=6000 lat=-31.9555 lng=115.858", server.Log);
			string screen = phone.Show();
			Assert.Contains("marker 1001 ", screen);
			Assert.Contains("(08) 9999 8888", screen);
		}

		[Fact]
		public void RefusedEditIsRestoredAndBannedNewStationIsRemoved()
		{
			using var server = new Server();
			using var phone = Returning(server);
			Edit(phone, 1001);
			// The service deletes 1001 while the editor is open. The save is still sent under
			// 1001, and the station's marker remains afterwards.
			Admin(server, "/admin/delete?id=1001");
			phone.Do("tap flag_showerL0.png");
			phone.Do("tap Save");
			Assert.Contains("addstation.php id=1001 ", server.Log);
			Assert.Contains("marker 1001 ", phone.Show());

			// The device id is taken from the first device= value in the service log and then
			// banned.
			Admin(server, "/admin/ban?device=" + Regex.Match(server.Log, "device=(\\w+)").Groups[1].Value);
			phone.Do("map -31.95 115.86 15");
			AddAt(phone, "Centre of Current Map");
			phone.Do("tap Save");
			string screen = phone.Show();
			// A banned device's new station is not kept: neither the temporary pin nor a 3003 pin
			// stays on the map.
			Assert.Contains("You've been banned from updating prices and stations.", screen);
			Assert.DoesNotContain("marker -1000000", screen);
			Assert.DoesNotContain("marker 3003", screen);
		}
	}
}
