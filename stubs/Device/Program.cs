// Stand-in for the phone: starts the app's launcher activity on a data folder, then plays the screen and a finger over stdin/stdout.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Activity = Android.App.Activity;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.OS;
using SkiaSharp;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

static class Program
{
	class Node
	{
		public Element E;
		public Rectangle R;            // on screen, clipped (dp)
		public Node Parent;
		public int Depth;              // printed ancestors
		public string Line, Text;      // what show prints; what tap/type match
		public Action Tap;             // list row selection
		public bool Transparent, Disabled, Handles;
		public GoogleMap Map;
	}

	class Fail : Exception { public Fail(string m) : base(m) { } }

	static readonly Looper ui = Looper.MainLooper;
	static Activity activity;
	static int httpInFlight;

	static int Main(string[] args)
	{
		string data = null, uri = null;
		for (int i = 0; i < args.Length; i++)
			if (args[i] == "--data") data = args[++i];
			else if (args[i] == "--uri") uri = args[++i];
			else if (args[i] == "--deny-location") Plugin.Permissions.PermissionsImplementation.DeviceAnswer = Plugin.Permissions.Abstractions.PermissionStatus.Denied;
		if (data == null) { Console.Error.WriteLine("usage: Device --data <folder> [--uri <deep link>] [--deny-location]"); return 2; }
		data = Path.GetFullPath(data);
		Directory.CreateDirectory(Path.Combine(data, "files"));
		// HOME and the app's files folder (SpecialFolder.Personal, which .NET takes from the XDG documents dir) are <data>/files
		var xdg = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "solronia-device-" + Environment.ProcessId)).FullName;
		File.WriteAllText(Path.Combine(xdg, "user-dirs.dirs"), "XDG_DOCUMENTS_DIR=\"" + Path.Combine(data, "files") + "\"\n");
		AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(xdg, true);
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg);
		Environment.SetEnvironmentVariable("HOME", Path.Combine(data, "files"));
		DiagnosticListener.AllListeners.Subscribe(new Watch());
		System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) => { Console.Error.WriteLine("unobserved task exception: " + e.Exception); e.SetObserved(); };
		foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
			try { Assembly.Load(AssemblyName.GetAssemblyName(f)); } catch (Exception) { }
		var type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
			.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
		if (type == null) { Console.Error.WriteLine("no launcher activity"); return 1; }
		ui.Start();
		try
		{
			ui.Send(_ =>
			{
				activity = (Activity)Activator.CreateInstance(type);
				// The intent carries only an action and, for a deep link, the URI, without the
				// LAUNCHER category that an Android home-screen launch adds.
				activity.Intent = uri == null ? new Intent("android.intent.action.MAIN", null) : new Intent("android.intent.action.VIEW", Android.Net.Uri.Parse(uri));
				activity.PerformLaunch(null);
			}, null);
		}
		catch (Exception e) { Console.Error.WriteLine("the app failed to start: " + e); }
		Settle();
		string line;
		while ((line = Console.In.ReadLine()) != null)
		{
			line = line.Trim();
			if (line.Length == 0 || line.StartsWith("#")) continue;
			int sp = line.IndexOf(' ');
			string cmd = sp < 0 ? line : line.Substring(0, sp), rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
			if (cmd == "quit") { Console.Out.WriteLine("ok"); return 0; }
			try
			{
				if (cmd == "wait") Thread.Sleep(int.Parse(rest));
				else ui.Send(_ => Run(cmd, rest), null);
				Settle();
				if (activity.IsFinishing) { Console.Out.WriteLine("finished"); Console.Out.WriteLine("ok"); return 0; }
				Console.Out.WriteLine("ok");
			}
			catch (Exception e) when (e is Fail || e is FormatException) { Console.Out.WriteLine("error: " + e.Message); }
			catch (Exception e)
			{
				Console.Error.WriteLine("exception on the UI thread: " + e);
				Console.Out.WriteLine("error: the app threw " + e.GetType().Name + ": " + e.Message.Replace('\n', ' '));
			}
		}
		return 0;
	}

	// until the app is still: no UI work for a while, none due soon, no request or thread running;
	// no animation (one running on for 1.5 s is taken as endless), no timer (Task.Delay) pending (for 3 s at most;
	// 1 s while a toast is up, which waits only to be read)
	static void Settle()
	{
		long start = Looper.Now;
		while (Looper.Now - start < 20000)
		{
			Thread.Sleep(20);
			ThreadPool.GetMaxThreads(out int max, out _);
			ThreadPool.GetAvailableThreads(out int avail, out _);
			if (ui.IsIdle(400) && httpInFlight == 0 && max == avail && ThreadPool.PendingWorkItemCount == 0 && (Forms.AnimatingFor == 0 || Forms.AnimatingFor > 1500) && (Timer.ActiveCount == 0 || Looper.Now - start > (Toasting() ? 1000 : 3000)))
			{
				GC.Collect(); // brings failed tasks nobody awaited to light (UnobservedTaskException)
				GC.WaitForPendingFinalizers();
				return;
			}
		}
		Console.Error.WriteLine("device: the app is still busy");
	}

	// a toast fully shown on the page (read while the UI thread is idle)
	static bool Toasting()
	{
		try { return ((Xamarin.Forms.Application.Current?.MainPage as NavigationPage)?.CurrentPage as ContentPage)?.Content is IElementController c0 && c0.LogicalChildren.Any(c => c.GetType().Name == "Toast" && ((VisualElement)c).Opacity >= 1); }
		catch (Exception) { return false; }
	}

	// counts the HttpClient requests in flight
	class Watch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
	{
		public void OnNext(DiagnosticListener l) { if (l.Name == "HttpHandlerDiagnosticListener") l.Subscribe(this); }
		public void OnNext(KeyValuePair<string, object> kv)
		{
			if (kv.Key == "System.Net.Http.Request") Interlocked.Increment(ref httpInFlight);
			else if (kv.Key == "System.Net.Http.Response") Interlocked.Decrement(ref httpInFlight);
		}
		public void OnCompleted() { }
		public void OnError(Exception error) { }
	}

	static double[] Nums(string s, int n)
	{
		var p = s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
		if (p.Length < n) throw new Fail("needs " + n + " numbers");
		return p;
	}

	static void Run(string cmd, string rest)
	{
		var nodes = Screen();
		switch (cmd)
		{
			case "show":
				foreach (var n in nodes.Where(n => n.Line != null)) Console.Out.WriteLine(new string(' ', 2 * n.Depth) + n.Line);
				break;
			case "tap":
				var t = Find(nodes, rest, n => true);
				Touch(nodes, new Point(t.R.Center.X, t.R.Center.Y));
				break;
			case "type":
				string field = rest, text = "";
				if (rest.StartsWith("\"")) { int q = rest.IndexOf('"', 1); field = rest.Substring(1, q - 1); text = rest.Substring(q + 1).Trim(); }
				else if (rest.Contains(' ')) { field = rest.Substring(0, rest.IndexOf(' ')); text = rest.Substring(rest.IndexOf(' ') + 1); }
				var entry = (InputView)(field.StartsWith("#") ? nodes.Where(n => n.E is InputView).ElementAtOrDefault(int.Parse(field.Substring(1))) ?? throw new Fail("no entry " + field)
					: Find(nodes, field, n => n.E is InputView)).E;
				((IElementController)entry).SetValueFromRenderer(VisualElement.IsFocusedProperty, true);
				// The whole text arrives in one assignment between a focus and an unfocus, so
				// TextChanged fires once rather than piece by piece as typing on a device does.
				entry.Text = text;
				((IElementController)entry).SetValueFromRenderer(VisualElement.IsFocusedProperty, false);
				(entry as Entry)?.SendCompleted();
				(entry as Editor)?.SendCompleted();
				break;
			case "back":
				activity.OnBackPressed();
				break;
			case "map":
				var p = Nums(rest, 3);
				MapNode(nodes).Map.TouchPanZoom(new LatLng(p[0], p[1]), (float)p[2]);
				break;
			case "maptap":
				var mn = MapNode(nodes);
				mn.Map.TouchMap(rest.Length > 0 ? new LatLng(Nums(rest, 2)[0], Nums(rest, 2)[1]) : mn.Map.CameraPosition.Target);
				break;
			case "marker":
				var map = MapNode(nodes).Map;
				var mk = Markers(map).FirstOrDefault(m => m.Tag?.ToString() == rest) ?? Markers(map).FirstOrDefault(m => MarkerText(m).Contains(rest, StringComparison.OrdinalIgnoreCase))
					?? throw new Fail("no marker " + rest + " on screen");
				map.TouchMarker(mk);
				break;
			case "drag":
				var dp = Nums(rest, 2);
				var gm = MapNode(nodes).Map;
				gm.DragMarker(gm.AllMarkers.FirstOrDefault(m => m.Draggable) ?? throw new Fail("no draggable marker"), new LatLng(dp[0], dp[1]));
				break;
			case "scroll":
				var sc = (ScrollView)(Enumerable.Reverse(nodes).FirstOrDefault(n => n.E is ScrollView && n.R.Contains(Platform.Screen.Center)) ?? throw new Fail("nothing to scroll")).E;
				((IScrollViewController)sc).SetScrolledPosition(sc.ScrollX, Math.Max(0, Math.Min(sc.ScrollY + Nums(rest, 1)[0], sc.ContentSize.Height - sc.Height)));
				break;
			case "gps":
				var g = Nums(rest, 2);
				Xamarin.Essentials.Geolocation.DeviceFix = new Xamarin.Essentials.Location(g[0], g[1]);
				break;
			case "save":
				var a = rest.Split(' ', 2);
				var canvas = nodes.Where(n => n.E is SkiaSharp.Views.Forms.SKCanvasView).ElementAtOrDefault(int.Parse(a[0]))?.E as SkiaSharp.Views.Forms.SKCanvasView ?? throw new Fail("no canvas " + a[0]);
				var img = canvas.LastImage ?? throw new Fail("canvas " + a[0] + " has not drawn");
				using (var png = img.Encode(SKEncodedImageFormat.Png, 100)) File.WriteAllBytes(a[1], png.ToArray());
				break;
			default:
				throw new Fail("unknown command " + cmd + " (show, tap, type, back, scroll, map, maptap, marker, drag, gps, save, wait, quit)");
		}
	}

	static Node MapNode(List<Node> nodes) => nodes.FirstOrDefault(n => n.Map != null) ?? throw new Fail("no map on screen");

	// the visible element showing the text, topmost first (exact before partial)
	static Node Find(List<Node> nodes, string text, Func<Node, bool> kind)
	{
		var c = nodes.Where(n => n.Text != null && kind(n)).Reverse().ToList();
		return c.FirstOrDefault(n => string.Equals(n.Text.Trim(), text, StringComparison.OrdinalIgnoreCase))
			?? c.FirstOrDefault(n => n.Text.Contains(text, StringComparison.OrdinalIgnoreCase)) ?? throw new Fail("nothing on screen shows \"" + text + "\"");
	}

	// a finger at p: the topmost element there that takes touches gets it, as Android dispatches them
	static void Touch(List<Node> nodes, Point p)
	{
		// Goes straight to the element's Clicked, Tapped or focus handler with no down or up
		// events, whereas Android sends a MotionEvent sequence that the renderers turn into these.
		var h = Enumerable.Reverse(nodes).FirstOrDefault(n => n.R.Contains(p) && !n.Transparent && n.Handles);
		if (h == null || h.Disabled) return;
		if (h.Tap != null) h.Tap();
		else if (h.E is Button b) b.SendClicked();
		else if (h.E is InputView) ((IElementController)h.E).SetValueFromRenderer(VisualElement.IsFocusedProperty, true);
		else if (h.E is View v) foreach (var r in v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList()) r.SendTapped(v);
	}

	static IEnumerable<Marker> Markers(GoogleMap map)
	{
		float d = Android.App.Application.Context.Resources.DisplayMetrics.Density;
		return map.AllMarkers.Where(m => m.Visible).Where(m =>
		{
			var s = map.Projection.ToScreenLocation(m.Position);
			return s.X >= 0 && s.Y >= 0 && s.X <= Platform.Screen.Width * d && s.Y <= Platform.Screen.Height * d;
		}).ToList();
	}

	static string MarkerText(Marker m) => string.Join(" ", new[] { m.Title }.Concat(m.Icon?.Bitmap.Texts ?? new List<string>()).Where(s => !string.IsNullOrEmpty(s)));

	static string Q(string s) => "\"" + s.Replace("\n", "\\n") + "\"";

	// the screen: every element on it in drawing order, with its place in dp
	static List<Node> Screen()
	{
		var nodes = new List<Node>();
		var page = Xamarin.Forms.Application.Current?.MainPage;
		if (page != null) Walk(nodes, page, null, Point.Zero, Platform.Screen, false);
		return nodes;
	}

	static readonly Dictionary<CollectionView, Dictionary<object, View>> realized = new Dictionary<CollectionView, Dictionary<object, View>>();

	static void Walk(List<Node> nodes, Element e, Node parent, Point origin, Rectangle clip, bool inPopupView, Action tap = null, string rowLine = null)
	{
		var ve = e as VisualElement;
		if (ve != null && (!ve.IsVisible || ve.Width <= 0 || ve.Height <= 0)) return;
		var at = ve == null ? origin : new Point(origin.X + ve.X + ve.TranslationX, origin.Y + ve.Y + ve.TranslationY);
		var rect = ve == null ? clip : Rectangle.Intersect(new Rectangle(at, ve.Bounds.Size), clip);
		if (rect.Width <= 0 || rect.Height <= 0) return;
		var n = new Node { E = e, R = rect, Parent = parent, Depth = parent == null ? 0 : parent.Depth + (parent.Line != null ? 1 : 0), Tap = tap, Line = rowLine };
		n.Transparent = parent?.Transparent == true && (!(parent.E is Layout l) || l.CascadeInputTransparent) || ve?.InputTransparent == true;
		n.Disabled = parent?.Disabled == true || ve?.IsEnabled == false;
		n.Handles = tap != null || e is Button || e is InputView || e is ScrollView || e is ItemsView || e is ListView || ve?.IsEnabled == false || (e is View gv && gv.GestureRecognizers.Count > 0);
		string name = e.GetType().Name;
		switch (e)
		{
			case Label lb:
				n.Text = lb.FormattedText != null ? string.Concat(lb.FormattedText.Spans.Select(s => s.Text)) : lb.Text;
				if (!string.IsNullOrEmpty(n.Text)) n.Line = "label " + Q(n.Text);
				break;
			case Button bt: n.Text = bt.Text; n.Line = "button " + Q(bt.Text ?? ""); break;
			case InputView iv:
				string header = null;
				for (var a = iv.Parent; a != null && header == null && a != iv.Parent?.Parent?.Parent; a = a.Parent) header = a.GetType().GetProperty("HeaderText")?.GetValue(a) as string;
				string ph = (iv as Entry)?.Placeholder ?? (iv as Editor)?.Placeholder;
				n.Text = string.Join(" ", new[] { header, ph, iv.Text }.Where(s => !string.IsNullOrEmpty(s)));
				n.Line = (iv is Editor ? "editor #" : "entry #") + nodes.Count(x => x.E is InputView) + " " + Q(header ?? "") + " placeholder=" + Q(ph ?? "") + " text=" + Q(iv.Text ?? "");
				break;
			case Image im:
				n.Text = (im.Source as FileImageSource)?.File ?? im.Source?.GetType().Name;
				if (n.Text != null) n.Line = "image " + n.Text;
				break;
			case WebView wv:
				n.Line = "web " + ((wv.Source as UrlWebViewSource)?.Url ?? "");
				break;
			case SkiaSharp.Views.Forms.SKCanvasView cv:
				n.Line = "canvas " + nodes.Count(x => x.E is SkiaSharp.Views.Forms.SKCanvasView) + " " + ve.Width + "x" + ve.Height;
				break;
			case Xamarin.Forms.Maps.Map mp:
				n.Map = ((Platform.GetRenderer(mp) as Xamarin.Forms.Maps.Android.MapRenderer)?.Control)?.Map;
				if (n.Map != null) n.Line = FormattableString.Invariant($"map {n.Map.CameraPosition.Target.Latitude:0.#####},{n.Map.CameraPosition.Target.Longitude:0.#####} zoom {n.Map.CameraPosition.Zoom:0.##}{(n.Map.MapType == GoogleMap.MapTypeHybrid ? " hybrid" : "")}");
				break;
			default:
				if (name == "PopupView") { inPopupView = true; n.Line = "popup " + (e.Descendants().OfType<Frame>().FirstOrDefault()?.Content?.GetType().Name ?? name); }
				else if (name.EndsWith("Popup") && !inPopupView) n.Line = "popup " + name;
				break;
		}
		if (ve != null && ve.Opacity <= 0) n.Line = null;
		nodes.Add(n);
		if (n.Map != null)
			foreach (var m in Markers(n.Map))
				nodes.Add(new Node { E = e, R = rect, Parent = n, Depth = n.Depth + 1, Line = FormattableString.Invariant($"marker {m.Tag} {m.Position.Latitude:0.#####},{m.Position.Longitude:0.#####} {Q(MarkerText(m))}{(m.Icon?.Bitmap.TextColors.Contains((int)Android.Graphics.Color.Red) == true ? " red" : "")} icon={m.Icon?.Bitmap.Source}{(m.Draggable ? " draggable" : "")}") });
		if (e is ScrollView || e is ItemsView || e is ListView || e is Layout lc && lc.IsClippedToBounds) clip = rect;
		var origin2 = e is ScrollView sv ? new Point(at.X - sv.ScrollX, at.Y - sv.ScrollY) : at;
		if (e is ListView lv)
		{
			double y = 0;
			var items = lv.TemplatedItems;
			for (int i = 0; i < items.Count && y < lv.Height; i++)
			{
				if (!(items[i] is ViewCell cell) || cell.View == null) continue;
				Platform.Attach(cell.View);
				foreach (var d in cell.View.Descendants()) Platform.Attach(d);
				double h = lv.RowHeight > 0 ? lv.RowHeight : cell.View.Measure(lv.Width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height;
				cell.View.Layout(new Rectangle(0, y, lv.Width, h));
				int index = i;
				Walk(nodes, cell.View, n, origin2, clip, inPopupView, () => lv.NotifyRowTapped(index, cell), "row " + i);
				y += h;
			}
		}
		else if (e is CollectionView cv2)
		{
			// Each item keeps its own view until it leaves ItemsSource, while Android's
			// RecyclerView reuses row views as the list scrolls.
			if (!realized.TryGetValue(cv2, out var views)) realized[cv2] = views = new Dictionary<object, View>();
			var list = cv2.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
			foreach (var gone in views.Keys.Except(list).ToList()) { cv2.RemoveLogicalChild(views[gone]); views.Remove(gone); }
			double y = 0;
			var rows = new List<(View v, object item)>();
			if (cv2.Header is View hv) rows.Add((hv, null));
			foreach (var item in list)
			{
				if (!views.TryGetValue(item, out var v))
				{
					var tpl = cv2.ItemTemplate is DataTemplateSelector sel ? sel.SelectTemplate(item, cv2) : cv2.ItemTemplate;
					v = tpl?.CreateContent() as View ?? new Label { Text = item?.ToString() };
					v.BindingContext = item;
					views[item] = v;
					cv2.AddLogicalChild(v);
				}
				rows.Add((v, item));
			}
			if (cv2.Footer is View fv) rows.Add((fv, null));
			foreach (var (v, item) in rows)
			{
				// Rows are laid from the top with no scroll offset, so items below cv2.Height
				// never appear, and the scroll command, which takes only a ScrollView, cannot
				// bring them up as a finger could on Android.
				if (y >= cv2.Height) break;
				Platform.Attach(v);
				foreach (var d in v.Descendants()) Platform.Attach(d);
				double h = v.Measure(cv2.Width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height;
				v.Layout(new Rectangle(0, y, cv2.Width, h));
				y += h;
				Action select = item == null || cv2.SelectionMode == SelectionMode.None ? null : (Action)(() => cv2.SelectedItem = item);
				Walk(nodes, v, n, origin2, clip, inPopupView, select, item == null ? null : "row " + list.IndexOf(item));
			}
		}
		else
		{
			IEnumerable<Element> children = e is NavigationPage np ? new Element[] { np.CurrentPage } : ((IElementController)e).LogicalChildren;
			foreach (var c in children.ToList())
				Walk(nodes, c, n, origin2, clip, inPopupView);
		}
	}
}
