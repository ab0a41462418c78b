// Station sync (getstations.php), area prices (getprices2.php) and crash reports (crash.php) through the price service.
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using SQLite;
using SolroNia.Models;
using Xunit;

namespace SolroNia.Tests
{
	public class SyncTests
	{
		static SQLiteConnection Sites(string data) => new SQLiteConnection(Path.Combine(data, "files", "sites3.db"), SQLiteOpenFlags.ReadOnly);

		static string Map(Phone phone, string where) { phone.Do("map " + where); return phone.Show(); }

		static int Count(string log, string call) => Regex.Matches(log, Regex.Escape(call)).Count;

		static void Admin(Server server, string call)
		{
			using var http = new HttpClient();
			http.PostAsync("http://127.0.0.1:" + server.Port + call, null).Result.EnsureSuccessStatusCode();
		}

		[Fact]
		public void FreshStartSyncsEveryStationEncryptedAndSecondStartAsksNothing()
		{
			using var server = new Server();
			string data;
			using (var phone = new Phone(server)) data = phone.Data;
			using (var db = Sites(data))
			{
				Assert.Equal(13, db.ExecuteScalar<int>("SELECT count(*) FROM Site"));
				string address = db.ExecuteScalar<string>("SELECT address FROM Site WHERE id=1001");
				Assert.False(string.IsNullOrEmpty(address));
				Assert.DoesNotContain("Hay", address);
			}
			using (var again = new Phone(server, data))
				Assert.Contains("marker 1001", Map(again, "-31.95 115.86 14"));
			Assert.Equal(1, Count(server.Log, "getstations.php"));
		}

		[Fact]
		public void StationDeletedOnServiceGoesAfterTheNextSync()
		{
			using var server = new Server();
			string data;
			using (var phone = new Phone(server))
			{
				data = phone.Data;
				Assert.Contains("marker 1003", Map(phone, "-31.95 115.84 13"));
			}
			Admin(server, "/admin/delete?id=1003");
			string prefs = Path.Combine(data, "shared_prefs", "essentials.xml");
			File.WriteAllText(prefs, Regex.Replace(File.ReadAllText(prefs), "name=\"nextUpdateTime\" value=\"\\d+\"", "name=\"nextUpdateTime\" value=\"0\""));
			using (var again = new Phone(server, data))
			{
				string map = Map(again, "-31.95 115.84 13");
				Assert.Contains("marker 1001", map);
				Assert.DoesNotContain("marker 1003", map);
			}
			Assert.Equal(2, Count(server.Log, "getstations.php"));
			Assert.DoesNotContain("getstations.php time=1600763016", server.Log.Split('\n').Where(l => l.Contains("getstations.php")).Last());
			using var db = Sites(data);
			Assert.Equal(12, db.ExecuteScalar<int>("SELECT count(*) FROM Site"));
		}

		[Fact]
		public void PagedListIsFetchedToTheEnd()
		{
			using var server = new Server(null, "--page 4");
			using (var phone = new Phone(server))
				Assert.Contains("marker 2001", Map(phone, "-33.87 151.21 12"));
			Assert.Equal(4, Count(server.Log, "getstations.php"));
		}

		[Fact]
		public void WithTheServiceStoppedTheStoredStationsAndPricesShow()
		{
			string data;
			using (var server = new Server())
			using (var phone = new Phone(server))
			{
				data = phone.Data;
				Map(phone, "-31.95 115.86 14");
			}
			using var offline = new Phone(null, data);
			Assert.Contains("marker 1001 -31.9545,115.857 \"185.9\"", Map(offline, "-31.95 115.86 14"));
		}

		[Fact]
		public void MapShowsThePricesOfTheSelectedFuelInTheBox()
		{
			using var server = new Server();
			using var phone = new Phone(server);
			phone.Do("tap Next");
			phone.Do("tap Accept");
			Assert.Contains("marker 1001 -31.9545,115.857 \"185.9\"", Map(phone, "-31.95 115.86 14"));
			phone.Do("tap Unleaded 91");
			phone.Do("tap Diesel");
			Assert.Contains("marker 1001 -31.9545,115.857 \"194.9\"", phone.Show());
			Assert.Matches("getprices2.php fuel=4 minLat=-31.954\\d* maxLat=-31.954\\d* minLng=115.856\\d* maxLng=115.857", server.Log);
		}

		[Fact]
		public void FailedPriceSaveIsReportedToTheService()
		{
			using var server = new Server();
			string data = Phone.NewFolder();
			Directory.CreateDirectory(Path.Combine(data, "files"));
			using (var db = new SQLiteConnection(Path.Combine(data, "files", "siteprices2.db")))
			{
				db.CreateTable<Price>();
				db.Execute("CREATE TRIGGER full BEFORE INSERT ON Price BEGIN SELECT RAISE(FAIL, 'disk full'); END");
			}
			using (var phone = new Phone(server, data))
				Map(phone, "-31.95 115.86 14");
			Assert.Contains("crash.php station=1001 price=1859", server.Log);
			Assert.Contains("DB 358", File.ReadAllText(Path.Combine(server.Data, "crash.log")));
		}
	}
}
