// The fuel logbook on the device: cars, history entries, the summary with its date range and graphs, export and import.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SkiaSharp;
using Xunit;

namespace SolroNia.Tests
{
	public class LogbookTests
	{
		// a user past the welcome, on the logbook; with a new car of that name unless null
		static Phone Open(Server server, string car, string data = null, string lang = null)
		{
			// Creates a data folder when none is given. The preferences file is written before the
			// Phone starts so the app skips the welcome. lang is passed on to the Phone, and the
			// comma-decimal import test uses it.
			data ??= Phone.NewFolder();
			Directory.CreateDirectory(Path.Combine(data, "shared_prefs"));
			File.WriteAllText(Path.Combine(data, "shared_prefs", "essentials.xml"), "<map><boolean name=\"shouldShowWelcome\" value=\"false\"/></map>");
			var phone = new Phone(server, data, "", lang);
			phone.Do("tap Logbook");
			if (car != null)
				foreach (var c in new[] { "tap Change", "tap New Car", "type #0 " + car, "tap OK" }) phone.Do(c);
			return phone;
		}

		// a full tank bought today, or on this day last year through the date picker
		static void Fill(Phone phone, int odometer, string litres, string cpl, bool lastYear = false)
		{
			phone.Do("tap New Entry");
			// The date picker opens on today, so picking the previous year and saving dates the
			// fill to this day last year. Fields 4, 5 and 6 hold the odometer, litres and cents
			// per litre.
			if (lastYear) foreach (var c in new[] { "tap Date", "tap " + (DateTime.Now.Year - 1), "tap Save" }) phone.Do(c);
			foreach (var c in new[] { "type #4 " + odometer, "type #5 " + litres, "type #6 " + cpl, "tap Save" }) phone.Do(c);
		}

		/// <summary>
		/// Cuts the screen at the first popup, so the checks look only at the open popup and what
		/// follows it.
		/// </summary>
		static string Popup(string screen) => screen.Substring(screen.IndexOf("popup "));

		static int Pixels(Phone phone, int canvas, SKColor color)
		{
			string file = Path.Combine(phone.Data, "graph.png");
			phone.Do($"save {canvas} {file}");
			using var bmp = SKBitmap.Decode(file);
			// Saves the canvas as a PNG and counts only pixels exactly equal to color; edge pixels
			// in other shades are not counted.
			return bmp.Pixels.Count(p => p == color);
		}

		[Fact]
		public void CarsAreMadeChangedEditedAndKeptForTheNextStart()
		{
			using var server = new Server();
			string data;
			using (var phone = Open(server, null))
			{
				data = phone.Data;
				phone.Do("tap Change");
				// With no car yet, the car popup offers Import.
				Assert.Contains("label \"Import\"", Popup(phone.Show()));
				foreach (var c in new[] { "tap New Car", "type #0 Ute", "tap OK", "tap Change", "tap New Car", "type #0 Ute", "tap OK" }) phone.Do(c);
				// A second Ute is refused as Duplicate. OK returns to the name field, where Van is
				// created instead, and Ute is then renamed Sedan.
				Assert.Contains("label \"Duplicate\"", Popup(phone.Show()));
				foreach (var c in new[] { "tap OK", "type #0 Van", "tap OK", "tap Change", "tap Ute", "tap Edit", "tap Rename", "type #0 Sedan", "tap OK" }) phone.Do(c);
				Assert.Contains("label \"Sedan\"", phone.Show());
			}
			using (var again = Open(server, null, data))
			{
				Assert.Contains("label \"Sedan\"", again.Show());
				// After a restart Sedan is still chosen; deleting it leaves Van to select.
				foreach (var c in new[] { "tap Edit", "tap Delete", "tap Yes" }) again.Do(c);
				string list = Popup(again.Show());
				Assert.Contains("Select Car", list);
				Assert.Contains("label \"Van\"", list);
				Assert.DoesNotContain("Sedan", list);
			}
		}

		[Fact]
		public void HistoryListsEntriesNewestFirstWithDistanceAndEconomy()
		{
			using var server = new Server();
			using var phone = Open(server, "Ute");
			foreach (var c in new[] { "tap History", "tap New Entry", "tap Save" }) phone.Do(c);
			// An entry with no values is refused with Required!.
			Assert.Contains("label \"Required!\"", phone.Show());
			phone.Do("tap Cancel");
			Fill(phone, 10000, "40", "180", true);
			Fill(phone, 10500, "35", "190");
			Fill(phone, 11000, "45", "200");
			string s = phone.Show();
			// Entries are listed with the highest odometer first.
			Assert.True(s.IndexOf("11,000 km") < s.IndexOf("10,500 km") && s.IndexOf("10,500 km") < s.IndexOf("10,000 km"), s);
			// 40 L at 180 c/L costs 7200 c, shown as $72.00. Each later fill is 500 km on: 500/45
			// gives 11.11 km/L and 500/35 gives 14.29 km/L.
			foreach (var t in new[] { "$72.00", DateTime.Now.AddYears(-1).ToString("d MMM yyyy"), "+500 km", "11.11 km/L", "14.29 km/L" })
				Assert.Contains("label \"" + t + "\"", s);
			foreach (var c in new[] { "tap Settings", "tap L/100km" }) phone.Do(c);
			s = phone.Show();
			// In L/100km the same fills give 45/500 × 100 = 9.00 and 35/500 × 100 = 7.00.
			Assert.Contains("label \"9.00 L/100km\"", s);
			Assert.Contains("label \"7.00 L/100km\"", s);
			foreach (var c in new[] { "tap 10,500 km", "tap Edit Entry", "type #2 Perth", "tap Save", "tap 11,000 km", "tap Delete Entry", "tap Yes" }) phone.Do(c);
			s = phone.Show();
			// The edited entry, with Perth as its location, shows as Other - Perth, and the 11,000
			// km entry is gone.
			Assert.Contains("label \"Other - Perth\"", s);
			Assert.DoesNotContain("11,000 km", s);
		}

		[Fact]
		public void SummaryFollowsTheDateRangeAndDrawsTheGraphs()
		{
			using var server = new Server();
			using var phone = Open(server, "Ute");
			phone.Do("tap History");
			Fill(phone, 10000, "40", "180", true);
			Fill(phone, 10500, "35", "190");
			Fill(phone, 11000, "45", "200");
			phone.Do("tap Summary");
			string s = phone.Show();
			// The summary shows the best economy of 14.29 km, 11000 − 10000 = 1,000 km travelled
			// and 40 + 35 + 45 = 120.0 L bought.
			foreach (var t in new[] { "14.29 km", "1,000 km", "120.0 L" }) Assert.Contains("label \"" + t + "\"", s);
			// Setting the range date to this day last year leaves only the 40 L fill. Tapping that
			// date and then Reset Date restores 120.0 L.
			foreach (var c in new[] { "tap Not set", "tap " + (DateTime.Now.Year - 1), "tap Save" }) phone.Do(c);
			s = phone.Show();
			Assert.Contains("label \"40.0 L\"", s);
			Assert.DoesNotContain("120.0 L", s);
			foreach (var c in new[] { "tap " + DateTime.Now.AddYears(-1).ToString("d MMM yyyy"), "tap Reset Date" }) phone.Do(c);
			Assert.Contains("label \"120.0 L\"", phone.Show());

			phone.Do("scroll 700");
			// Both canvases are checked by colour, and Cost switches canvas 1 from red to blue.
			Assert.True(Pixels(phone, 0, new SKColor(75, 165, 63)) > 100);
			Assert.True(Pixels(phone, 1, SKColors.Red) > 100);
			phone.Do("tap Cost");
			Assert.Equal(0, Pixels(phone, 1, SKColors.Red));
			Assert.True(Pixels(phone, 1, new SKColor(26, 133, 255)) > 100);
		}

		[Fact]
		public async Task ExportCopiesTheCsvAndTransfersItThroughTheService()
		{
			using var server = new Server();
			using var phone = Open(server, "Ute");
			phone.Do("tap History");
			Fill(phone, 10000, "40", "180");
			foreach (var c in new[] { "tap Summary", "tap Export Data", "tap Copy to clipboard" }) phone.Do(c);
			// The CSV row for the single fill has today's date, brand Other, an empty location,
			// Unleaded 91 and a cost of $72.00. Its economy is empty because a first fill has
			// none.
			string line = DateTime.Now.ToString("dd/MM/yyyy") + ",10000,Other,,Unleaded 91,40.0,Yes,180.0,0,$72.00,";
			Assert.Contains("clipboard: Ute\nDate,Odometer,", phone.Output.Replace("\r", ""));
			Assert.Contains(line, phone.Output);
			foreach (var c in new[] { "tap Export Data", "tap Transfer to another device" }) phone.Do(c);
			// The ten-digit transfer code is read from the screen. Save CSV opens the service's
			// link for that code, and the service serves the same row.
			string code = Regex.Match(phone.Show(), @"enter code: (\d{10})").Groups[1].Value;
			Assert.Contains("POST /app/savelog.php name=Ute", server.Log);
			phone.Do("tap Save CSV");
			Assert.Contains($"open: http://www.pricefinder.example/log/{code}.csv", phone.Output);
			using var http = new HttpClient();
			Assert.Contains(line, await http.GetStringAsync($"http://127.0.0.1:{server.Port}/log/{code}.csv"));
		}

		// an exported logbook with one fill, saved on the service; its transfer code
		static async Task<string> Exported(Server server, string fill)
		{
			using var http = new HttpClient();
			var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["name"] = "Ute",
				["data"] = "Ute\nDate,Odometer,Brand,Store Location,Fuel Type,Litres,Is Full Tank,Cents Per Litre,Discount (c/l),Total Cost,Economy\n" + fill + "\n" });
			// Posts a logbook named Ute in the app's CSV form, a header row plus one fill, and
			// returns the first ten-digit number in the reply.
			return Regex.Match(await (await http.PostAsync($"http://127.0.0.1:{server.Port}/app/savelog.php", form)).Content.ReadAsStringAsync(), @"\d{10}").Value;
		}

		[Fact]
		public async Task ImportRefusesShortCodesAndMakesANewCarFromAValidOne()
		{
			using var server = new Server();
			string code = await Exported(server, "16/12/2025,10000,Apex,Perth,Diesel,40.0,Yes,180.0,0,$72.00,");
			using var phone = Open(server, "Ute");
			// Five digits give Incorrect Code, and a ten-digit code the service does not hold
			// gives Sorry!.
			foreach (var c in new[] { "tap Change", "tap Import", "type #0 12345", "tap OK" }) phone.Do(c);
			Assert.Contains("label \"Incorrect Code\"", Popup(phone.Show()));
			foreach (var c in new[] { "tap Close", "type #0 1000000001", "tap OK" }) phone.Do(c);
			Assert.Contains("label \"Sorry!\"", Popup(phone.Show()));
			foreach (var c in new[] { "tap Close", "tap Change", "tap Import", "type #0 " + code, "tap OK" }) phone.Do(c);
			Assert.Contains("GET /app/getlogfile.php id=" + code, server.Log);
			// The imported car is named Ute (2) because a car named Ute already exists.
			Assert.Contains("label \"Ute (2)\"", phone.Show());
			phone.Do("tap History");
			string s = phone.Show();
			foreach (var t in new[] { "Apex - Perth", "16 Dec 2025", "Diesel", "$72.00" }) Assert.Contains("label \"" + t + "\"", s);
		}

		[Fact]
		public async Task ImportReadsTheDotDecimalsOnACommaDevice()
		{
			using var server = new Server();
			string code = await Exported(server, "16/12/2025,10000,Apex,Perth,Diesel,40.5,Yes,180.0,0,$72.90,");
			using var phone = Open(server, "Ute", null, "de_DE.UTF-8");
			foreach (var c in new[] { "tap Change", "tap Import", "type #0 " + code, "tap OK", "tap History" }) phone.Do(c);
			string s = phone.Show();
			// On a German locale, the dot decimals 40.5 and $72.90 are read as numbers and shown
			// with commas.
			foreach (var t in new[] { "40,5 L", "$72,90" }) Assert.Contains("label \"" + t + "\"", s);
		}
	}
}
