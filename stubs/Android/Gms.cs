// Stand-in for Google Play services (Common, Ads, Maps): services available, ads a no-op, a GoogleMap with a real camera and markers.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.OS;

namespace Android.Gms.Common
{
	public static class ConnectionResult { public const int Success = 0; }

	public class GoogleApiAvailability
	{
		public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();
		/// <summary>
		/// Always returns ConnectionResult.Success, whatever the context, while Google's
		/// GoogleApiAvailability reports the device's real status.
		/// </summary>
		public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;
	}
}

namespace Android.Gms.Ads
{
	/// <summary>
	/// Does nothing in this stub, while Google's MobileAds.Initialize starts the Mobile Ads SDK.
	/// </summary>
	public static class MobileAds { public static void Initialize(Context context) { } }
}

namespace Android.Gms.Maps.Model
{
	public class LatLng
	{
		public LatLng(double latitude, double longitude)
		{
			Latitude = Math.Max(-90, Math.Min(90, latitude));
			Longitude = longitude >= -180 && longitude < 180 ? longitude : ((longitude + 180) % 360 + 360) % 360 - 180;
		}
		public double Latitude { get; }
		public double Longitude { get; }
	}

	public class LatLngBounds
	{
		public LatLngBounds(LatLng southwest, LatLng northeast) { Southwest = southwest; Northeast = northeast; }
		public LatLng Southwest { get; }
		public LatLng Northeast { get; }
	}

	public class CameraPosition
	{
		public CameraPosition(LatLng target, float zoom, float tilt, float bearing) { Target = target; Zoom = zoom; Tilt = tilt; Bearing = bearing; }
		public LatLng Target { get; }
		public float Zoom { get; }
		public float Tilt { get; }
		public float Bearing { get; }
	}

	public class BitmapDescriptor
	{
		internal BitmapDescriptor(Bitmap b) => Bitmap = b;
		public Bitmap Bitmap { get; }
	}

	public static class BitmapDescriptorFactory
	{
		public static BitmapDescriptor FromResource(int resourceId) =>
			new BitmapDescriptor(BitmapFactory.DecodeResource(Android.App.Application.Context.Resources, resourceId) ?? throw new Java.Lang.IllegalArgumentException("Failed to decode image. The provided image must be a Bitmap."));
		public static BitmapDescriptor FromBitmap(Bitmap image) => new BitmapDescriptor(image.Copy(Bitmap.Config.Argb8888, false));
	}

	public class MarkerOptions
	{
		public LatLng Position { get; private set; }
		public string Title { get; private set; }
		public string Snippet { get; private set; }
		public BitmapDescriptor Icon { get; private set; }
		public float AnchorU { get; private set; } = 0.5f;
		public float AnchorV { get; private set; } = 1f;
		public bool IsDraggable { get; private set; }
		public MarkerOptions SetPosition(LatLng p) { Position = p; return this; }
		public MarkerOptions SetTitle(string t) { Title = t; return this; }
		public MarkerOptions SetSnippet(string s) { Snippet = s; return this; }
		public MarkerOptions SetIcon(BitmapDescriptor d) { Icon = d; return this; }
		public MarkerOptions Anchor(float u, float v) { AnchorU = u; AnchorV = v; return this; }
		public MarkerOptions Draggable(bool d) { IsDraggable = d; return this; }
	}

	public class Marker
	{
		internal GoogleMap Map;
		internal Marker(GoogleMap map, MarkerOptions o)
		{
			Map = map; Position = o.Position; Title = o.Title; Snippet = o.Snippet; Icon = o.Icon; AnchorU = o.AnchorU; AnchorV = o.AnchorV; Draggable = o.IsDraggable;
		}
		public LatLng Position { get; set; }
		public string Title { get; set; }
		public string Snippet { get; set; }
		public BitmapDescriptor Icon { get; private set; }
		public float AnchorU { get; private set; }
		public float AnchorV { get; private set; }
		public bool Draggable { get; set; }
		public bool Visible { get; set; } = true;
		public object Tag { get; set; }
		public bool IsInfoWindowShown { get; private set; }
		public void SetIcon(BitmapDescriptor d) => Icon = d;
		public void SetAnchor(float u, float v) { AnchorU = u; AnchorV = v; }
		/// <summary>
		/// Only sets the flag: nothing is drawn, and nothing here clears it again, whereas Google's
		/// map shows the info window above the marker and closes it when the map is tapped.
		/// </summary>
		public void ShowInfoWindow() => IsInfoWindowShown = true;
		public void Remove() => Map?.Markers.Remove(this);
	}
}

namespace Android.Gms.Maps
{
	public interface IOnMapReadyCallback { void OnMapReady(GoogleMap googleMap); }

	public class MapView : Android.Widget.FrameLayout
	{
		public MapView(Context context) : base(context) { }
		public GoogleMap Map { get; private set; }
		public void GetMapAsync(IOnMapReadyCallback callback) => Looper.MainLooper.Post(() => callback.OnMapReady(Map ??= new GoogleMap(this)));
	}

	public class UiSettings
	{
		public bool ZoomControlsEnabled { get; set; } = true;
		public bool ZoomGesturesEnabled { get; set; } = true;
		public bool MyLocationButtonEnabled { get; set; } = true;
		public bool TiltGesturesEnabled { get; set; } = true;
		public bool RotateGesturesEnabled { get; set; } = true;
		public bool ScrollGesturesEnabled { get; set; } = true;
	}

	public class CameraUpdate
	{
		internal CameraUpdate(Func<GoogleMap, CameraPosition> f) => F = f;
		internal readonly Func<GoogleMap, CameraPosition> F;
	}

	public static class CameraUpdateFactory
	{
		public static CameraUpdate NewLatLng(LatLng l) => new CameraUpdate(m => new CameraPosition(l, m.CameraPosition.Zoom, 0, 0));
		public static CameraUpdate NewLatLngZoom(LatLng l, float zoom) => new CameraUpdate(m => new CameraPosition(l, zoom, 0, 0));

		// the camera that fits the bounds in the view less its padding and the given padding (px)
		public static CameraUpdate NewLatLngBounds(LatLngBounds b, int padding) => new CameraUpdate(m =>
		{
			double w = m.View.Width - m.Pad[0] - m.Pad[2] - 2 * padding, h = m.View.Height - m.Pad[1] - m.Pad[3] - 2 * padding;
			if (w <= 0 || h <= 0) throw new Java.Lang.IllegalArgumentException("Error using newLatLngBounds(LatLngBounds, int): Map size can't be 0.");
			double x0 = GoogleMap.MX(b.Southwest.Longitude), dx = GoogleMap.MX(b.Northeast.Longitude) - x0, y0 = GoogleMap.MY(b.Northeast.Latitude), dy = GoogleMap.MY(b.Southwest.Latitude) - y0;
			if (dx <= 0) dx += 1;
			double zoom = Math.Log(Math.Min(w / Math.Max(dx, 1e-12), h / Math.Max(dy, 1e-12)) / (256 * GoogleMap.Density), 2);
			return new CameraPosition(new LatLng(GoogleMap.Lat(y0 + dy / 2), GoogleMap.Lng(x0 + dx / 2)), (float)zoom, 0, 0);
		});
	}

	public class Projection
	{
		readonly GoogleMap m;
		readonly CameraPosition c;
		internal Projection(GoogleMap m, CameraPosition c) { this.m = m; this.c = c; }
		double S => 256 * GoogleMap.Density * Math.Pow(2, c.Zoom);
		double Cx => m.Pad[0] + (m.View.Width - m.Pad[0] - m.Pad[2]) / 2.0;
		double Cy => m.Pad[1] + (m.View.Height - m.Pad[1] - m.Pad[3]) / 2.0;

		public LatLng FromScreenLocation(Point p) =>
			new LatLng(GoogleMap.Lat(GoogleMap.MY(c.Target.Latitude) + (p.Y - Cy) / S), GoogleMap.Lng(GoogleMap.MX(c.Target.Longitude) + (p.X - Cx) / S));

		public Point ToScreenLocation(LatLng l)
		{
			double dx = GoogleMap.MX(l.Longitude) - GoogleMap.MX(c.Target.Longitude);
			dx -= Math.Round(dx);
			return new Point((int)Math.Round(Cx + dx * S), (int)Math.Round(Cy + (GoogleMap.MY(l.Latitude) - GoogleMap.MY(c.Target.Latitude)) * S));
		}
	}

	// The map: Web-Mercator camera over the view's size in px (256 dp tiles), markers, and the listeners' events.
	// Camera changes raise CameraMove (each frame) and CameraIdle on the UI loop, as the real map does.
	public class GoogleMap
	{
		public const int MapTypeNormal = 1, MapTypeHybrid = 4;
		internal static float Density => Android.App.Application.Context.Resources.DisplayMetrics.Density;
		internal static double MX(double lng) => (lng + 180) / 360;
		internal static double MY(double lat) { double s = Math.Max(-0.9999, Math.Min(0.9999, Math.Sin(lat * Math.PI / 180))); return 0.5 - Math.Log((1 + s) / (1 - s)) / (4 * Math.PI); }
		internal static double Lng(double mx) => mx * 360 - 180;
		internal static double Lat(double my) => 90 - 360 * Math.Atan(Math.Exp((my - 0.5) * 2 * Math.PI)) / Math.PI;

		internal readonly MapView View;
		internal readonly int[] Pad = new int[4];
		internal readonly List<Marker> Markers = new List<Marker>();
		int moveId;

		internal GoogleMap(MapView view) => View = view;
		public int MapType { get; set; } = MapTypeNormal;
		public UiSettings UiSettings { get; } = new UiSettings();
		public CameraPosition CameraPosition { get; private set; } = new CameraPosition(new LatLng(0, 0), 2, 0, 0);
		public Projection Projection => new Projection(this, CameraPosition);
		public IReadOnlyList<Marker> AllMarkers => Markers;

		public class MapClickEventArgs : EventArgs { public MapClickEventArgs(LatLng point) => Point = point; public LatLng Point { get; } }
		public class MarkerClickEventArgs : EventArgs { public MarkerClickEventArgs(bool handled, Marker marker) { Handled = handled; Marker = marker; } public bool Handled { get; set; } public Marker Marker { get; } }
		public class MarkerDragEndEventArgs : EventArgs { public MarkerDragEndEventArgs(Marker marker) => Marker = marker; public Marker Marker { get; } }
		public event EventHandler<MapClickEventArgs> MapClick;
		public event EventHandler<MarkerClickEventArgs> MarkerClick;
		public event EventHandler<MarkerDragEndEventArgs> MarkerDragEnd;
		public event EventHandler CameraMove;
		public event EventHandler CameraIdle;

		public Marker AddMarker(MarkerOptions options)
		{
			var m = new Marker(this, options);
			Markers.Add(m);
			return m;
		}

		public void Clear() { foreach (var m in Markers) m.Map = null; Markers.Clear(); }
		public void SetPadding(int left, int top, int right, int bottom) { Pad[0] = left; Pad[1] = top; Pad[2] = right; Pad[3] = bottom; }
		public void MoveCamera(CameraUpdate update) => Move(update.F(this), 0);
		public void AnimateCamera(CameraUpdate update) => Move(update.F(this), 300);

		// what a finger does on the screen (the device's hooks)
		public void TouchPanZoom(LatLng target, float zoom) => Move(new CameraPosition(target, zoom, 0, 0), 400);
		public void TouchMap(LatLng point) => MapClick?.Invoke(this, new MapClickEventArgs(point));
		/// <summary>
		/// Handled is passed as true and never read back, so no default action follows; on Google's
		/// map a handler that leaves Handled false gets the default of centring on the marker and
		/// opening its info window.
		/// </summary>
		public void TouchMarker(Marker m) => MarkerClick?.Invoke(this, new MarkerClickEventArgs(true, m));
		/// <summary>
		/// Moves the marker in one step and raises only MarkerDragEnd, while Google's map also
		/// raises MarkerDragStart and MarkerDrag during a drag, events this class does not declare.
		/// </summary>
		public void DragMarker(Marker m, LatLng to) { m.Position = to; MarkerDragEnd?.Invoke(this, new MarkerDragEndEventArgs(m)); }

		void Move(CameraPosition to, int ms)
		{
			var from = CameraPosition;
			// Every camera here is flat, with tilt and bearing forced to 0 and zoom clamped to
			// 2..21, so a zoom of 25 becomes 21; Google's map keeps the tilt and bearing a
			// CameraUpdate asks for.
			to = new CameraPosition(to.Target, Math.Max(2, Math.Min(21, to.Zoom)), 0, 0);
			int id = ++moveId;
			long start = Looper.Now;
			if (ms == 0) CameraPosition = to;
			void Step()
			{
				if (id != moveId) return;
				double t = ms == 0 ? 1 : Math.Min(1, (Looper.Now - start) / (double)ms);
				double dx = MX(to.Target.Longitude) - MX(from.Target.Longitude);
				dx -= Math.Round(dx);
				CameraPosition = t >= 1 ? to : new CameraPosition(new LatLng(Lat(MY(from.Target.Latitude) + (MY(to.Target.Latitude) - MY(from.Target.Latitude)) * t),
					Lng(MX(from.Target.Longitude) + dx * t)), (float)(from.Zoom + (to.Zoom - from.Zoom) * t), 0, 0);
				CameraMove?.Invoke(this, EventArgs.Empty);
				if (t < 1) Looper.MainLooper.Post(Step, 16);
				else CameraIdle?.Invoke(this, EventArgs.Empty);
			}
			Looper.MainLooper.Post(Step);
		}
	}
}
