// Station sync (getstations.php), area prices (getprices2.php) and crash reports (crash.php) through the price service.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SQLite;
using SolroNia.Models;
using Xunit;

namespace SolroNia.Tests
{
	public class SyncTests
	{
		/// <summary>
		/// Opened read-only so checks cannot change the device's station database.
		/// </summary>
		static SQLiteConnection Sites(string data) => new SQLiteConnection(Path.Combine(data, "files", "sites3.db"), SQLiteOpenFlags.ReadOnly);

		static string Map(Phone phone, string where) { phone.Do("map " + where); return phone.Show(); }

		/// <summary>
		/// Escape makes the dot in names like getstations.php match only a literal dot.
		/// </summary>
		static int Count(string log, string call) => Regex.Matches(log, Regex.Escape(call)).Count;

		static void NextSyncNow(string data)
		{
			// Setting nextUpdateTime to 0 makes the next start sync stations again. The tests call
			// this only after the device holding the folder is closed.
			string prefs = Path.Combine(data, "shared_prefs", "essentials.xml");
			File.WriteAllText(prefs, Regex.Replace(File.ReadAllText(prefs), "name=\"nextUpdateTime\" value=\"\\d+\"", "name=\"nextUpdateTime\" value=\"0\""));
		}

		// a service that answers every request with a station list cut off midway
		sealed class CutOffService : IDisposable
		{
			readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

			public CutOffService()
			{
				// For each connection the background loop reads the request headers, then answers
				// 200 with a Content-Length matching a body that stops inside an element. The
				// client is disposed after every reply.
				listener.Start();
				Task.Run(async () =>
				{
					while (true)
					{
						using var client = await listener.AcceptTcpClientAsync();
						var stream = client.GetStream();
						var reader = new StreamReader(stream);
						// Reads up to the blank line that ends the headers; no request body is
						// read.
						while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
						byte[] body = Encoding.ASCII.GetBytes("<list time=\"1\" more=\"0\"><st id=");
						await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
						await stream.WriteAsync(body);
					}
				});
			}

			public void Dispose() => listener.Stop();
		}

		static void Admin(Server server, string call)
		{
			using var http = new HttpClient();
			// Throws unless the admin call returns a success status.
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
			NextSyncNow(data);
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
		public void CutOffStationListLeavesTheStoredStationsWritable()
		{
			string data;
			using (var server = new Server())
			using (var phone = new Phone(server))
			{
				data = phone.Data;
				phone.Do("tap Next");
				phone.Do("tap Accept");
				Map(phone, "-31.95 115.86 14");
				phone.Do("marker 1001");
				phone.Do("tap More Details");
			}
			NextSyncNow(data);
			using var cutOff = new CutOffService();
			using var again = new Phone(cutOff.Port, data);
			Map(again, "-31.95 115.86 14");
			again.Do("tap Unleaded 91");
			again.Do("tap Diesel");
			Assert.Contains("marker 1001 -31.9545,115.857 \"194.9\"", again.Show());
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
		public void BoxIsSentWithDotsOnACommaDevice()
		{
			using var server = new Server();
			using var phone = new Phone(server, null, "", "de_DE.UTF-8");
			Assert.Contains("marker 1001 -31.9545,115.857 \"185,9\"", Map(phone, "-31.95 115.86 14"));
			Assert.Matches("getprices2.php fuel=\\d+ minLat=-31.954\\d* maxLat", server.Log);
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
