// Stand-in for Xamarin.Forms.Platform.Android and Xamarin.Forms.Maps.Android: platform services on the UI loop, a phone screen in dp, renderers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class ExportRendererAttribute : HandlerAttribute
	{
		public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
	}

	public static class Forms
	{
		public static Context Context { get; private set; }
		public static bool IsInitialized { get; private set; }

		public static void Init(Context activity, Bundle bundle)
		{
			Context = activity;
			Device.PlatformServices = new AndroidPlatformServices();
			Device.Info = new AndroidDeviceInfo();
			Device.SetIdiom(TargetIdiom.Phone);
			DependencyService.Register<ISystemResourcesProvider, ResourcesProvider>();
			Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
			IsInitialized = true;
		}

		class ResourcesProvider : ISystemResourcesProvider
		{
			public IResourceDictionary GetSystemResources() => new ResourceDictionary();
		}

		class AndroidDeviceInfo : DeviceInfo
		{
			public override Size PixelScreenSize => new Size(Platform.Android.Platform.Screen.Width * ScalingFactor, Platform.Android.Platform.Screen.Height * ScalingFactor);
			public override Size ScaledScreenSize => Platform.Android.Platform.Screen.Size;
			/// <summary>
			/// The scaling factor is fixed in this stub; on Android it follows the device's display
			/// density.
			/// </summary>
			public override double ScalingFactor => 2.625;
		}

		class Ticker : Internals.Ticker
		{
			public static bool On;
			public static long Since, Off;
			static int run;
			protected override void EnableTimer()
			{
				if (Looper.Now - Off > 100) Since = Looper.Now; // an animation that restarts at once runs on
				On = true;
				int r = ++run;
				void Frame()
				{
					if (!On || r != run) return;
					SendSignals();
					Looper.MainLooper.Post(Frame, 16, true);
				}
				Looper.MainLooper.Post(Frame, 16, true);
			}
			protected override void DisableTimer() { On = false; Off = Looper.Now; }
		}

		// how long animations have been running without a break (0: none running)
		public static long AnimatingFor => Ticker.On ? Looper.Now - Ticker.Since : 0;

		class AndroidPlatformServices : IPlatformServices
		{
			static readonly HttpClient http = new HttpClient();
			public bool IsInvokeRequired => !Looper.MainLooper.IsCurrent;
			public string RuntimePlatform => Device.Android;
			/// <summary>
			/// This stub is always Light, while Xamarin.Forms on Android follows the system's dark
			/// mode setting.
			/// </summary>
			public OSAppTheme RequestedTheme => OSAppTheme.Light;
			public void BeginInvokeOnMainThread(Action action) => Looper.MainLooper.Post(action);
			public Internals.Ticker CreateTicker() => new Ticker();
			public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
			public string GetHash(string input) => GetMD5Hash(input);
			public string GetMD5Hash(string input) => string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
			public Color GetNamedColor(string name) => Color.Default;
			public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri, cancellationToken);
			/// <summary>
			/// This stub throws for any call, while Xamarin.Forms on Android gives the app's
			/// isolated storage.
			/// </summary>
			public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
			/// <summary>
			/// This stub only prints the address, while Xamarin.Forms on Android starts an activity
			/// to open it.
			/// </summary>
			public void OpenUriAction(Uri uri) => Console.Out.WriteLine("open: " + uri);
			public void QuitApplication() { }

			public void StartTimer(TimeSpan interval, Func<bool> callback)
			{
				void Tick() { if (callback()) Looper.MainLooper.Post(Tick, (long)interval.TotalMilliseconds); }
				Looper.MainLooper.Post(Tick, (long)interval.TotalMilliseconds);
			}

			public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
			{
				switch (size)
				{
					case NamedSize.Micro: return 10;
					case NamedSize.Medium: return 17;
					case NamedSize.Large: return 22;
					case NamedSize.Body: return 16;
					case NamedSize.Caption: return 12;
					case NamedSize.Header: return 96;
					case NamedSize.Title: return 24;
					case NamedSize.Subtitle: return 16;
					case NamedSize.Default: return typeof(InputView).IsAssignableFrom(targetElementType) || typeof(SearchBar).IsAssignableFrom(targetElementType) ? 18 : 14;
					default: return 14;
				}
			}

			// what the native views would measure: text at ~0.55 em a character and 1.2 em a line, pictures at their file's size
			public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
			{
				// In this stub, sizes are estimated from character counts, widths and line heights
				// rather than measured by Android's text layout, so they can differ from a device.
				Size Text(string text, double fs, int maxLines, bool wrap, double padW, double padH)
				{
					double cw = fs * 0.55, w = 0, lines = 0, avail = Math.Max(cw, widthConstraint - padW);
					foreach (var line in (text ?? "").Split('\n'))
					{
						double lw = line.Length * cw;
						lines += wrap ? Math.Max(1, Math.Ceiling(lw / avail)) : 1;
						w = Math.Max(w, Math.Min(lw, avail));
					}
					if (maxLines > 0) lines = Math.Min(lines, maxLines);
					return new Size(Math.Ceiling(w + padW), Math.Ceiling(lines * fs * 1.2 + padH));
				}
				Size s;
				switch (view)
				{
					case Label l:
						s = Text(l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(x => x.Text)) : l.Text, l.FontSize, l.MaxLines,
							l.LineBreakMode == LineBreakMode.WordWrap || l.LineBreakMode == LineBreakMode.CharacterWrap, 0, 0);
						if (string.IsNullOrEmpty(l.Text) && l.FormattedText == null) s = new Size(0, Math.Ceiling(l.FontSize * 1.2));
						break;
					case Button b: s = Text(b.Text, b.FontSize, 1, false, 32, 22); s = new Size(Math.Max(88, s.Width), Math.Max(48, s.Height)); break;
					case Entry e: s = Text(string.IsNullOrEmpty(e.Text) ? e.Placeholder : e.Text, e.FontSize, 1, false, 8, 24); break;
					case Editor e: s = Text(string.IsNullOrEmpty(e.Text) ? e.Placeholder : e.Text, e.FontSize, 0, true, 8, 24); break;
					case SearchBar sb: s = Text(sb.Text ?? sb.Placeholder, 18, 1, false, 56, 24); break;
					case Image i: s = ImageSize(i.Source); break;
					case ActivityIndicator _: s = new Size(48, 48); break;
					case Switch _: s = new Size(52, 48); break;
					default: s = new Size(40, 40); break;
				}
				return new SizeRequest(s);
			}

			// a drawable's size in dp is its pixel size (plain drawable folder = mdpi)
			static Size ImageSize(ImageSource source)
			{
				try
				{
					if (source is FileImageSource f)
					{
						var res = Android.App.Application.Context.Resources;
						var path = res.GetPath(res.GetIdentifier(Path.GetFileNameWithoutExtension(f.File), "drawable", null), out float density);
						var b = new byte[24];
						using (var s = File.OpenRead(path)) s.Read(b, 0, 24);
						return new Size((b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19]) / density, (b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]) / density);
					}
				}
				catch (Exception) { }
				return Size.Zero;
			}
		}
	}
}

namespace Xamarin.Forms.Platform.Android
{
	public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
	{
		public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
		public TElement OldElement { get; }
		public TElement NewElement { get; }
	}

	public interface IVisualElementRenderer : IRegisterable
	{
		VisualElement Element { get; }
		void SetElement(VisualElement element);
	}

	public abstract class VisualElementRenderer<TElement> : global::Android.Widget.FrameLayout, IVisualElementRenderer where TElement : VisualElement
	{
		protected VisualElementRenderer(Context context) : base(context) { }
		public TElement Element { get; private set; }
		VisualElement IVisualElementRenderer.Element => Element;

		public void SetElement(VisualElement element)
		{
			var old = Element;
			if (old != null) old.PropertyChanged -= OnElementPropertyChanged;
			Element = (TElement)element;
			if (Element != null) Element.PropertyChanged += OnElementPropertyChanged;
			OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
		}

		protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }
		protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }
	}

	public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : global::Android.Views.View
	{
		protected ViewRenderer(Context context) : base(context) { }
		public TNativeView Control { get; private set; }
		protected void SetNativeControl(TNativeView control) => Control = control;
	}

	// The screen: the page laid out at the phone's size in dp, platform-enabled elements, renderers for those that have one.
	public static class Platform
	{
		/// <summary>
		/// The screen size is fixed in this stub, while on Android it comes from the window.
		/// </summary>
		public static readonly Rectangle Screen = new Rectangle(0, 0, 411, 820);
		static readonly Dictionary<VisualElement, IVisualElementRenderer> renderers = new Dictionary<VisualElement, IVisualElementRenderer>();

		public static IVisualElementRenderer GetRenderer(VisualElement element) => element != null && renderers.TryGetValue(element, out var r) ? r : null;

		public static void Attach(Element element)
		{
			if (!(element is VisualElement ve)) return;
			ve.IsPlatformEnabled = true;
			if (ve is ScrollView sv) { ((IScrollViewController)sv).ScrollToRequested -= ScrollTo; ((IScrollViewController)sv).ScrollToRequested += ScrollTo; }
			if (renderers.ContainsKey(ve)) return;
			var t = Registrar.Registered.GetHandlerType(ve.GetType());
			if (t == null || !typeof(IVisualElementRenderer).IsAssignableFrom(t)) return;
			// This stub only makes renderers registered for the element's type, while
			// Xamarin.Forms on Android gives every visual element a renderer.
			var r = (IVisualElementRenderer)(t.GetConstructor(new[] { typeof(Context) }) != null ? Activator.CreateInstance(t, Forms.Context) : Activator.CreateInstance(t));
			renderers[ve] = r;
			r.SetElement(ve);
		}

		// a scroll view's renderer: moves to the asked position within its content, then finishes the scroll
		static void ScrollTo(object sender, ScrollToRequestedEventArgs e)
		{
			var sv = (ScrollView)sender;
			var c = (IScrollViewController)sv;
			var p = e.Mode == ScrollToMode.Element ? c.GetScrollPositionForElement((VisualElement)e.Element, e.Position) : new Point(e.ScrollX, e.ScrollY);
			// This stub jumps at once even when the request asks for animation, while
			// Xamarin.Forms on Android scrolls smoothly in that case.
			c.SetScrolledPosition(Math.Max(0, Math.Min(p.X, sv.ContentSize.Width - sv.Width)), Math.Max(0, Math.Min(p.Y, sv.ContentSize.Height - sv.Height)));
			c.SendScrollFinished();
		}

		internal static void Show(Application app)
		{
			var page = app.MainPage;
			if (page == null) return;
			Attach(page);
			foreach (var e in page.Descendants()) Attach(e);
			page.Layout(Screen);
			page.SendAppearing();
		}
	}

	public class FormsAppCompatActivity : global::Android.App.Activity
	{
		Application app;

		protected void LoadApplication(Application application)
		{
			app = application;
			application.DescendantAdded += (s, e) => { Platform.Attach(e.Element); foreach (var d in e.Element.Descendants()) Platform.Attach(d); };
			application.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) Platform.Show(app); };
			Platform.Show(app);
		}

		protected override void OnStart() { base.OnStart(); app?.SendStart(); }
		protected override void OnResume() { base.OnResume(); app?.SendResume(); }

		public override void OnBackPressed()
		{
			if (app?.MainPage?.SendBackButtonPressed() == true) return;
			base.OnBackPressed();
		}
	}
}

namespace Xamarin
{
	public static class FormsMaps
	{
		public static bool IsInitialized { get; private set; }
		/// <summary>
		/// This stub only sets the flag, while Xamarin.Forms.Maps sets up the Google Maps services
		/// on Android.
		/// </summary>
		public static void Init(Context context, Bundle bundle) => IsInitialized = true;
	}
}

namespace Xamarin.Forms.Maps.Android
{
	// Drives the GoogleMap from the Map element: moves the camera to the regions asked for, and reports what the
	// camera shows back through Map.SetVisibleRegion.
	public class MapRenderer : ViewRenderer<Map, MapView>, IOnMapReadyCallback
	{
		GoogleMap map;
		bool moved;
		public MapRenderer(Context context) : base(context) { }

		protected override void OnElementChanged(ElementChangedEventArgs<Map> e)
		{
			base.OnElementChanged(e);
			if (e.OldElement != null)
			{
				MessagingCenter.Unsubscribe<Map, MapSpan>(this, Map.MoveToRegionMessage);
				e.OldElement.SizeChanged -= OnSizeChanged;
			}
			if (e.NewElement != null)
			{
				if (Control == null) SetNativeControl(new MapView(Context));
				MessagingCenter.Subscribe<Map, MapSpan>(this, Map.MoveToRegionMessage, (s, span) => MoveToRegion(span, true), e.NewElement);
				e.NewElement.SizeChanged += OnSizeChanged;
				OnSizeChanged(e.NewElement, EventArgs.Empty);
			}
		}

		void OnSizeChanged(object sender, EventArgs e)
		{
			float d = global::Android.App.Application.Context.Resources.DisplayMetrics.Density;
			Control.Width = (int)(Element.Width * d);
			Control.Height = (int)(Element.Height * d);
			if (map == null || Control.Width <= 0 || Control.Height <= 0) return;
			if (!moved) { moved = true; MoveToRegion(Element.LastMoveToRegion, false); }
			else UpdateVisibleRegion();
		}

		void IOnMapReadyCallback.OnMapReady(GoogleMap googleMap)
		{
			if (map == googleMap) return;
			map = googleMap;
			map.CameraMove += (s, e) => UpdateVisibleRegion();
			map.CameraIdle += (s, e) => UpdateVisibleRegion();
			OnMapReady(googleMap);
			OnSizeChanged(Element, EventArgs.Empty);
		}

		protected virtual void OnMapReady(GoogleMap map) { }

		void MoveToRegion(MapSpan span, bool animate)
		{
			if (map == null || span == null || Control.Width <= 0) return;
			var c = span.Center;
			var update = CameraUpdateFactory.NewLatLngBounds(new LatLngBounds(new LatLng(c.Latitude - span.LatitudeDegrees / 2, c.Longitude - span.LongitudeDegrees / 2),
				new LatLng(c.Latitude + span.LatitudeDegrees / 2, c.Longitude + span.LongitudeDegrees / 2)), 0);
			if (animate) map.AnimateCamera(update); else map.MoveCamera(update);
		}

		void UpdateVisibleRegion()
		{
			if (map == null || Element == null || Control.Width <= 0) return;
			var p = map.Projection;
			LatLng ul = p.FromScreenLocation(new global::Android.Graphics.Point(0, 0)), lr = p.FromScreenLocation(new global::Android.Graphics.Point(Control.Width, Control.Height));
			var t = map.CameraPosition.Target;
			double dlng = lr.Longitude - ul.Longitude;
			Element.SetVisibleRegion(new MapSpan(new Position(t.Latitude, t.Longitude), Math.Abs(ul.Latitude - lr.Latitude), dlng < 0 ? dlng + 360 : dlng));
		}
	}
}
