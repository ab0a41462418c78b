/*
 * Draws the shared MyMapHMS view with a Huawei MapView and implements MyMapHMS.IMapControls, so
 * platform-independent code can move the camera, add and remove pins, and run a draggable pin.
 * OnElementChanged creates the MapView, restores any saved state bundle and requests the map
 * asynchronously. OnMapReady stores the map, wires its events, sets gestures and the initial
 * camera. Until then, most control methods do nothing or return defaults through null checks. The
 * map and drag-pin fields are static, so every renderer instance shares them. StartDragPin must
 * run before StopDragPin.
 */
using System;
using System.Drawing;
using System.Runtime;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using SolroNia.Droid;
using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.Models.Map;
using SolroNia.Views.Map;
using Android.Runtime;
using Com.Huawei.Hms.Maps;
using Com.Huawei.Hms.Maps.Model;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Maps.Android;
using Xamarin.Forms.Platform.Android;
using Application = Android.App.Application;
using Color = Android.Graphics.Color;
using Location = SolroNia.Models.Location;
using MapView = Com.Huawei.Hms.Maps.MapView;
using MarkerOptions = Com.Huawei.Hms.Maps.Model.MarkerOptions;
using PointF = Android.Graphics.PointF;
using Thickness = Xamarin.Forms.Thickness;
[assembly: ExportRenderer(typeof(MyMapHMS), typeof(MyMapHMSRenderer))]
namespace SolroNia.Droid
{
	public class MyMapHMSRenderer : ViewRenderer<MyMapHMS, Android.Views.View>, MyMapHMS.IMapControls, IOnMapReadyCallback
	{
		private MapView mapView;
		/// <summary>
		/// This is null until OnMapReady runs. Because it is static, a newer map replaces the
		/// reference for every instance.
		/// </summary>
		private static HuaweiMap NativeMap;
		private static Marker dragPin;
		private static MarkerOptions dragPinOpts;
		private static Location dragPinLoc;

		public MyMapHMSRenderer() : base(Application.Context)
		{
		}

		protected override void OnElementChanged(ElementChangedEventArgs<MyMapHMS> e)
		{
			base.OnElementChanged(e);
			if (e.NewElement != null)
			{
				mapView = new MapView(Application.Context);
				SetNativeControl(mapView);
				Bundle mapViewBundle = null;
				// The state bundle exists only after the activity has saved state. Passing null
				// lets the MapView start fresh.
				if (MainActivity.savedState != null)
				{
					mapViewBundle = MainActivity.savedState.GetBundle("MapViewBundleKey");
				}
				mapView.OnCreate(mapViewBundle);
				// This call is asynchronous. OnMapReady receives the map later, so NativeMap may
				// still be null right after this method returns.
				mapView.GetMapAsync(this);
			}
		}

		public void OnMapReady(HuaweiMap map)
		{
			NativeMap           = map;
			NativeMap.MapClick += NativeMap_MapClick;
			NativeMap.MarkerClick += NativeMap_MarkerClick;
			NativeMap.MarkerDragEnd += NativeMap_MarkerDragEnd;
			NativeMap.CameraMove += NativeMap_CameraMove;
			NativeMap.MyLocationEnabled                    = true;
			NativeMap.UiSettings.MyLocationButtonEnabled   = false;
			NativeMap.UiSettings.ZoomGesturesEnabled       = true;
			NativeMap.UiSettings.ZoomControlsEnabled       = false;
			NativeMap.UiSettings.RotateGesturesEnabled     = false;
			NativeMap.UiSettings.TiltGesturesEnabled       = false;
			NativeMap.UiSettings.ScrollGesturesEnabled     = true;
			NativeMap.UiSettings.CompassEnabled            = false;
			NativeMap.MoveCamera(CameraUpdateFactory.NewLatLngZoom(new LatLng(-25.2744, 133.7751), 4));
			// Bottom padding of 64 moves the camera's effective centre up, leaving room along the
			// bottom edge.
			SetPadding(new Thickness(0, 0, 0, 64));
		}

		void NativeMap_CameraMove(object sender, EventArgs e)
		{
			MyMap.Current.MapMoved();
		}

		private void NativeMap_MarkerClick(object sender, HuaweiMap.MarkerClickEventArgs e)
		{
			// AddMapPin stored the site id as the tag. If that id is not found, the lookup is
			// retried with its absolute value, so tag -7 finds pin 7.
			var tag = (int)e.P0.Tag;
			var pin = MyMap.Current.GetCustomMapPin(tag, false);
			if (pin == null)
				pin = MyMap.Current.GetCustomMapPin(Math.Abs(tag), false);
			pin?.Select();
		}

		void NativeMap_MapClick(object sender, HuaweiMap.MapClickEventArgs e)
		{
			MyMap.Current.DeselectCurrentPin(true);
		}

		// IMapControls implementation
		public MapSpan GetVisibleMapSpan()
		{
			if (NativeMap != null)
			{ 
				// The centre is the camera target. Each span is the absolute difference across the
				// visible bounds. For example, a northeast latitude of -30 and a southwest
				// latitude of -35 give a latitude span of 5.
				return new MapSpan(
					new Position(
						NativeMap.CameraPosition.Target.Latitude,
						NativeMap.CameraPosition.Target.Longitude
					),
					Math.Abs(
						NativeMap.Projection.VisibleRegion.LatLngBounds.Northeast.Latitude -
						NativeMap.Projection.VisibleRegion.LatLngBounds.Southwest.Latitude
					),
					Math.Abs(
						NativeMap.Projection.VisibleRegion.LatLngBounds.Northeast.Longitude -
						NativeMap.Projection.VisibleRegion.LatLngBounds.Southwest.Longitude
					)
				);
			}
			// Before the map is ready, a zero-sized span at 0,0 is returned.
			return new MapSpan(new Position(0, 0), 0, 0);
		}

		public object AddMapPin(object pin)
		{
			// This requires a ready map and a CustomMapPin whose markerOptions are Huawei
			// MarkerOptions. The returned Marker is the handle that RemoveMapPin later expects.
			var marker = NativeMap.AddMarker((pin as CustomMapPin).markerOptions as MarkerOptions);
			marker.Tag = (pin as CustomMapPin).site.id;
			return marker;
		}

		public void DeselectPin(object annoView)
		{
		}

		public float GetZoomLevel()
		{
			// Zoom level 1 is reported until the map exists.
			return NativeMap?.CameraPosition.Zoom ?? 1;
		}

		public void LoadPinImages(Action callback)
		{
			// The loop covers ids 0 through maxID inclusive, and missing brands are skipped. A
			// brand named "Big Fuel" maps to the drawables pin_bigfuel0 and pin_bigfuel1.
			for (int id=0;id<=FuelBrand.maxID;id++)
			{
				var b = FuelBrand.Get(id);
				if (b != null)
				{ 
					var context = Application.Context;
					var resources = context.Resources;
					var resourceId = resources.GetIdentifier("pin_" + b.name.Replace(" ", "").ToLower()+"0", "drawable", context.PackageName);
					
					try
					{
						// Decode errors for pin0 are ignored, which leaves its previous value.
						b.pin0 = Android.Graphics.BitmapFactory.DecodeResource(context.Resources, resourceId);
					} catch (Exception)
					{
					}
					
					var resourceId1 = resources.GetIdentifier("pin_" + b.name.Replace(" ", "").ToLower()+"1", "drawable", context.PackageName);
					b.pin1 = Android.Graphics.BitmapFactory.DecodeResource(context.Resources, resourceId1);
				}
			}
			// The callback runs synchronously, once, after every brand has been handled.
			callback();
		}
	
		public void MoveMapTo(Location loc, double zoom)
		{
			// A negative zoom pans to the location and keeps the current zoom.
			if (zoom >= 0)
				NativeMap?.AnimateCamera(CameraUpdateFactory.NewLatLngZoom(new LatLng(loc.lat, loc.lng), (float)zoom));
			else
				NativeMap?.AnimateCamera(CameraUpdateFactory.NewLatLng(new LatLng(loc.lat, loc.lng)));
		}
	
		public void RemoveAllMapPins()
		{
			// Clearing removes every marker, including any drag pin.
			NativeMap?.Clear();
		}
	
		public void RemoveMapPin(object pin)
		{
			(pin as Marker)?.Remove();
		}

		public void SetLayerStyle(int v)
		{
		}

		public void SetPadding(Thickness padding)
		{
			NativeMap?.SetPadding((int)padding.Left, (int)padding.Top, (int)padding.Right, (int)padding.Bottom);
		}

		public void ZoomIn(bool animate = true)
		{
			if (animate)
			{ 
				// The new zoom is fixed at SafeMinZoomLevel + 1, not one step from the current
				// zoom. The camera stays on its current target.
				NativeMap?.AnimateCamera(CameraUpdateFactory.NewLatLngZoom(NativeMap.CameraPosition.Target, (float)(Kore.SafeMinZoomLevel + 1)));
			}
			else
			{ 
				NativeMap?.MoveCamera(CameraUpdateFactory.NewLatLngZoom(NativeMap.CameraPosition.Target, (float)(Kore.SafeMinZoomLevel + 1)));
			}
		}
		
		public void StartDragPin(Location l)
		{
			// Other pins are cleared so only the drag pin shows.
			MyMap.Current.RemoveAllMapPins();
			// A copy is stored, so drag updates never change the caller's Location.
			dragPinLoc = new Location(l.lat, l.lng);
			dragPinOpts = new MarkerOptions();
			dragPinOpts.InvokePosition(new LatLng(l.lat, l.lng));
			dragPinOpts.InvokeTitle("Move pin");
			dragPinOpts.InvokeSnippet("Long touch to pick up");
			var context = Android.App.Application.Context;
			var resources = context.Resources;
			var pin = resources.GetIdentifier("pin", "drawable", context.PackageName);
			dragPinOpts.InvokeIcon(BitmapDescriptorFactory.FromResource(pin));
			// The anchor is centred horizontally and sits near the bottom of the icon, so that
			// point of the image rests on the coordinate.
			dragPinOpts.Anchor(0.5f, 0.9414f);
			dragPin = NativeMap?.AddMarker(dragPinOpts);
			dragPin.Draggable = true;
			dragPin.ShowInfoWindow();
			MyMap.Current.MoveMapTo(l);
		}

		private void NativeMap_MarkerDragEnd(object sender, HuaweiMap.MarkerDragEndEventArgs e)
		{
			// This updates the same object that GetDragPinLocation returns, so earlier callers see
			// the change too.
			dragPinLoc.lat = e.P0.Position.Latitude;
			dragPinLoc.lng = e.P0.Position.Longitude;
		}
		
		public Location GetDragPinLocation()
		{
			return dragPinLoc;
		}
		
		public void StopDragPin()
		{
			// This relies on StartDragPin having set dragPin first.
			dragPin.Remove();
		}
	}
}
