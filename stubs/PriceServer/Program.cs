// Stands in for the app's price web service (Kore.url .../app/*.php and Kore.urlLogs .../log/<id>.csv), reached through http_proxy on loopback.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

// Serves the app's station, price, average, street view and log requests from one in-memory State.
// That State is read from state.json in the data folder if present, and otherwise from the seed
// file. On first seeding, each station gets a fresh change stamp, and each price with no time is
// dated its age in seconds before now. Every request is answered under a lock on the State and
// routed by path in Answer. Changes are written to a temporary file that then replaces state.json;
// with no data folder, nothing is written to disk.
var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.ClearProviders();
var cfg = builder.Configuration;
int port = int.TryParse(cfg["port"] ?? Environment.GetEnvironmentVariable("PRICESERVER_PORT"), out var pt) ? pt : 8765;
builder.WebHost.UseUrls("http://127.0.0.1:" + port);
var service = new PriceService(cfg["data"] ?? Environment.GetEnvironmentVariable("PRICESERVER_DATA"),
	cfg["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"), int.TryParse(cfg["page"], out var pg) && pg > 0 ? pg : 200);
var app = builder.Build();
app.Run(service.Handle);
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("PriceServer listening on http://127.0.0.1:" + port + " data=" + (service.Dir ?? "(memory)")));
app.Run();

record Reply(string Body, int Status = 200, string Type = "text/plain; charset=utf-8");

class PriceService
{
	public class P { public int fuel, price, source; public long time, age; }
	public class Station { public int id, brand, state, postcode, flags; public string name = "", address = "", suburb = "", phone = ""; public double lat, lng; public bool streetView; public long stamp; public List<P> prices = new(), tomorrow = new(); }
	public class Area { public int id; public string name; public double lat, lng, radiusKm; public Dictionary<string, List<int>> history = new(); }
	public class Deleted { public int id; public long stamp; }
	public class Report { public int station; public string reason, device; public long time; }
	public class Log { public string name, data; public long time; }
	public class State { public long lastStamp; public List<Station> stations = new(); public List<Deleted> deleted = new(); public List<Area> areas = new(); public List<Report> reports = new(); public List<string> banned = new(); public Dictionary<string, Log> logs = new(); }

	static readonly JsonSerializerOptions Json = new() { IncludeFields = true, PropertyNameCaseInsensitive = true, WriteIndented = true };
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
	static readonly int[] Brands = { 1, 2, 3, 4, 5, 6, 7, 8, 100 };
	const string Xml = "text/xml; charset=utf-8";
	public readonly string Dir;
	readonly int page;
	readonly State s;

	public PriceService(string dir, string seed, int page)
	{
		Dir = dir; this.page = page;
		if (Dir != null) Directory.CreateDirectory(Dir);
		if (Dir != null && File.Exists(StateFile)) { s = JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile), Json); return; }
		s = JsonSerializer.Deserialize<State>(File.ReadAllText(seed), Json);
		long now = Now;
		foreach (var st in s.stations)
		{
			st.stamp = Stamp();
			foreach (var p in st.prices) { if (p.time == 0) p.time = now - p.age; p.age = 0; }
		}
		Save();
	}

	string StateFile => Path.Combine(Dir, "state.json");
	static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
	static long Midnight => new DateTimeOffset(DateTime.Today).ToUnixTimeSeconds();
	long Stamp() => s.lastStamp = Math.Max(Now, s.lastStamp + 1); // unique, rising change stamps in unix seconds
	Station Find(int id) => s.stations.Find(x => x.id == id);

	void Save()
	{
		if (Dir == null) return;
		File.WriteAllText(StateFile + ".tmp", JsonSerializer.Serialize(s, Json));
		File.Move(StateFile + ".tmp", StateFile, true);
	}

	public async Task Handle(HttpContext ctx)
	{
		var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var q in ctx.Request.Query) p[q.Key] = q.Value.ToString();
		if (HttpMethods.IsPost(ctx.Request.Method)) // form body (application/x-www-form-urlencoded) parsed by hand
			foreach (var kv in (await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync()).Split('&', StringSplitOptions.RemoveEmptyEntries))
			{
				int i = kv.IndexOf('=');
				p[WebUtility.UrlDecode(i < 0 ? kv : kv[..i])] = i < 0 ? "" : WebUtility.UrlDecode(kv[(i + 1)..]);
			}
		string path = ctx.Request.Path.Value ?? "/";
		Reply r;
		lock (s)
		{
			Console.WriteLine(ctx.Request.Method + " " + path + string.Concat(p.Where(k => k.Key != "ver" && k.Key != "version").Select(k => " " + k.Key + "=" + Short(k.Value))));
			try { r = Answer(path, p); } catch (Exception e) { Console.WriteLine("  error: " + e.Message); r = new Reply("error: " + e.Message, 500); }
		}
		ctx.Response.StatusCode = r.Status;
		ctx.Response.ContentType = r.Type;
		await ctx.Response.WriteAsync(r.Body);
	}

	static string Short(string v)
	{
		v = v.Replace("\r", "").Replace("\n", "\\n");
		return v.Length <= 60 ? v : v[..60] + "...(" + v.Length + " chars)";
	}

	Reply Answer(string path, Dictionary<string, string> p)
	{
		string S(string k) => p.TryGetValue(k, out var v) ? v : "";
		int I(string k) => int.TryParse(S(k), NumberStyles.Integer, Inv, out var v) ? v : 0;
		double D(string k) => double.TryParse(S(k), NumberStyles.Float, Inv, out var v) ? v : double.NaN;
		bool banned = s.banned.Contains(S("device"));
		if (path.StartsWith("/log/") && path.EndsWith(".csv"))
			return s.logs.TryGetValue(path[5..^4], out var lg) ? new Reply(lg.data, 200, "text/csv; charset=utf-8") : new Reply("not found", 404);
		switch (path)
		{
			case "/admin/delete":
			{
				var st = Find(I("id"));
				if (st == null) return new Reply("no station " + S("id"), 404);
				s.stations.Remove(st);
				s.deleted.Add(new Deleted { id = st.id, stamp = Stamp() });
				Save(); return new Reply("deleted:" + st.id);
			}
			case "/admin/ban":
				if (!s.banned.Contains(S("device"))) s.banned.Add(S("device"));
				Save(); return new Reply("banned:" + S("device"));
			case "/admin/price":
			{
				var st = Find(I("id"));
				if (st == null) return new Reply("no station " + S("id"), 404);
				SetPrice(st, I("fuel"), I("price"), p.ContainsKey("source") ? I("source") : 0, Now);
				Save(); return new Reply("saved:" + st.id);
			}
			case "/admin/state": return new Reply(JsonSerializer.Serialize(s, Json), 200, "application/json");
		}
		switch (path.StartsWith("/app/") ? path[5..] : "")
		{
			case "getstations.php":
				return long.TryParse(S("time"), out long since) ? new Reply(List(since, page, true), 200, Xml) : new Reply("<fail>time</fail>", 200, Xml);
			case "getinitlist.php":
				return new Reply(List(0, int.MaxValue, false), 200, Xml);
			case "getprices2.php":
			{
				int fuel = I("fuel");
				double a = D("minLat"), b = D("maxLat"), c = D("minLng"), d = D("maxLng");
				var sb = new StringBuilder("<data>");
				foreach (var st in s.stations.Where(x => x.lat >= a && x.lat <= b && x.lng >= c && x.lng <= d))
					foreach (var pr in st.prices.Where(x => x.fuel == fuel))
						sb.Append(st.id + ":" + pr.time + ":" + pr.price + ":" + pr.source + ",");
				return new Reply(sb.Append("</data>").ToString());
			}
			case "getstationprices2.php":
			{
				var st = Find(Math.Abs(I("id")));
				var sb = new StringBuilder("<data>");
				string tomorrow = DateTime.Now.AddDays(1).ToString("yyyyMMdd", Inv); // the app keeps next-day prices as fuel+100 with time = local YYYYMMDD
				if (st != null)
				{
					foreach (var pr in st.prices) sb.Append(pr.fuel + ":" + pr.time + ":" + pr.price + ":" + pr.source + ",");
					foreach (var pr in st.tomorrow) sb.Append(pr.fuel + 100 + ":" + tomorrow + ":" + pr.price + ":" + pr.source + ",");
				}
				return new Reply(sb.Append("</data>").ToString());
			}
			case "setprices.php":
			{
				if (banned) return new Reply("banned:" + S("device"));
				var st = Find(I("station"));
				if (st == null) return new Reply("error: unknown station " + S("station"));
				long time = long.TryParse(S("time"), out var t) && t > 0 && t <= Now + 600 ? t : Now;
				int n = 0;
				foreach (var e in S("prices").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split(':')))
					if (e.Length == 2 && int.TryParse(e[0], out int fuel) && int.TryParse(e[1], out int price) && fuel >= 0 && fuel < 100 && (price == -1 || price > 0))
					{ SetPrice(st, fuel, price, 0, time); n++; }
				if (n == 0) return new Reply("error: no prices");
				Save(); return new Reply("saved:" + st.id);
			}
			case "addstation.php":
			{
				if (banned) return new Reply("banned:" + S("device"));
				int id = I("id");
				double lat = D("lat"), lng = D("lng");
				if (!Brands.Contains(I("brand"))) return new Reply("error: unknown brand");
				if (!(lat < -9 && lat > -44 && lng > 112 && lng < 154)) return new Reply("error: location outside Australia");
				if (S("street").Trim() == "" || S("suburb").Trim() == "") return new Reply("error: address missing");
				var st = id == 0 ? new Station { id = s.stations.Select(x => x.id).Concat(s.deleted.Select(x => x.id)).DefaultIfEmpty(0).Max() + 1 } : Find(id);
				if (st == null) return new Reply("error: unknown station " + id);
				st.brand = I("brand"); st.name = S("name"); st.phone = S("phone"); st.address = S("street"); st.suburb = S("suburb");
				st.state = I("state"); st.postcode = I("pcode"); st.lat = lat; st.lng = lng; st.flags = I("flags"); st.stamp = Stamp();
				if (id == 0) s.stations.Add(st);
				Save(); return new Reply("saved:" + st.id);
			}
			case "deletestation.php":
			{
				if (banned) return new Reply("banned:" + S("device"));
				if (Find(I("station")) == null) return new Reply("error: unknown station " + S("station"));
				s.reports.Add(new Report { station = I("station"), reason = S("reason"), device = S("device"), time = Now });
				Save(); return new Reply("saved:" + s.reports.Count);
			}
			case "checkcode.php": return new Reply("invalid"); // licence server: every code is refused (the app accepts only "valid")
			case "streetviewcheck.php":
			{
				var st = Find(Math.Abs(I("station")));
				if (st == null || !st.streetView) return new Reply("<fail>");
				return new Reply("<success>https://www.google.com/maps/@?api=1&map_action=pano&viewpoint=" + st.lat.ToString(Inv) + "," + st.lng.ToString(Inv));
			}
			case "getaverages.php": return Averages(I("fuel"), I("area"), D("lat"), D("lng"));
			case "savelog.php":
			{
				if (S("data").Trim() == "") return new Reply("<error>no data</error>");
				string id;
				do id = Random.Shared.Next(1000000000, int.MaxValue).ToString(Inv); while (s.logs.ContainsKey(id));
				s.logs[id] = new Log { name = S("name"), data = S("data"), time = Now };
				Save(); return new Reply("<logid>" + id + "</logid>");
			}
			case "getlogfile.php": return new Reply(s.logs.TryGetValue(S("id"), out var log) ? log.data : "");
			case "crash.php":
				if (Dir != null) File.AppendAllText(Path.Combine(Dir, "crash.log"), DateTime.Now.ToString("s", Inv) + " ver=" + S("ver") + " station=" + S("station") + " price=" + S("price") + " " + S("exception") + "\n");
				return new Reply("ok");
		}
		return new Reply("not found", 404);
	}

	void SetPrice(Station st, int fuel, int price, int source, long time)
	{
		var pr = st.prices.Find(x => x.fuel == fuel);
		if (pr == null) st.prices.Add(pr = new P { fuel = fuel });
		pr.price = price; pr.source = source; pr.time = time;
	}

	// <list time="last change stamp sent" more="1 if another page follows"><st .../><del id/></list>
	string List(long since, int size, bool withDeleted)
	{
		var items = s.stations.Where(x => x.stamp > since).Select(x => (x.stamp, el: new XElement("st",
				new XAttribute("id", x.id), new XAttribute("br", x.brand), new XAttribute("na", x.name ?? ""), new XAttribute("ad", x.address ?? ""),
				new XAttribute("su", x.suburb ?? ""), new XAttribute("st", x.state), new XAttribute("pc", x.postcode), new XAttribute("ph", x.phone ?? ""),
				new XAttribute("la", x.lat.ToString(Inv)), new XAttribute("ln", x.lng.ToString(Inv)), new XAttribute("fl", x.flags))))
			.Concat(s.deleted.Where(x => withDeleted && x.stamp > since).Select(x => (x.stamp, el: new XElement("del", new XAttribute("id", x.id)))))
			.OrderBy(x => x.stamp).ToList();
		var part = items.Take(size).ToList();
		long time = part.Count > 0 ? part[^1].stamp : since;
		return new XElement("list", new XAttribute("time", time), new XAttribute("more", items.Count > size ? 1 : 0), part.Select(x => x.el)).ToString(SaveOptions.DisableFormatting);
	}

	static double Km(double lat1, double lng1, double lat2, double lng2) =>
		Math.Sqrt(Math.Pow((lat2 - lat1) * 110.57, 2) + Math.Pow((lng2 - lng1) * 111.32 * Math.Cos(lat1 * Math.PI / 180), 2));

	// area 0: <areas>id:name,...</areas> and the area nearest lat/lng; then <header>id:name</header><data>YYYYMMDD:price,...</data>
	Reply Averages(int fuel, int area, double lat, double lng)
	{
		var ar = area > 0 ? s.areas.Find(x => x.id == area) : s.areas.OrderBy(x => double.IsNaN(lat) || double.IsNaN(lng) ? x.id : Km(x.lat, x.lng, lat, lng)).FirstOrDefault();
		if (ar == null) return new Reply("<fail>area</fail>");
		var sb = new StringBuilder();
		if (area == 0) sb.Append("<areas>" + string.Join(",", s.areas.Select(x => x.id + ":" + x.name)) + "</areas>\n");
		sb.Append("<header>" + ar.id + ":" + ar.name + "</header>\n<data>");
		var days = ar.history.TryGetValue(fuel.ToString(Inv), out var h) ? h : new List<int>();
		for (int i = 0; i < days.Count; i++) sb.Append(DateTime.Today.AddDays(i - days.Count).ToString("yyyyMMdd", Inv) + ":" + days[i] + ",");
		var today = s.stations.Where(x => Km(ar.lat, ar.lng, x.lat, x.lng) <= ar.radiusKm).SelectMany(x => x.prices)
			.Where(x => x.fuel == fuel && x.price > 0 && x.time >= Midnight).Select(x => x.price).ToList();
		if (today.Count > 0) sb.Append(DateTime.Today.ToString("yyyyMMdd", Inv) + ":" + (int)Math.Round(today.Average()) + ",");
		return new Reply(sb.Append("</data>").ToString());
	}
}
