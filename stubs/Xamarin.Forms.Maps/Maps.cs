// Stand-in for Xamarin.Forms.Maps: Position, Distance, MapSpan (spherical-earth spans) and the Map view whose camera a renderer drives.
using System;
using Xamarin.Forms;

namespace Xamarin.Forms.Maps
{
	public struct Position
	{
		public Position(double latitude, double longitude)
		{
			Latitude = Math.Min(Math.Max(latitude, -90.0), 90.0);
			Longitude = Math.Min(Math.Max(longitude, -180.0), 180.0);
		}
		public double Latitude { get; }
		public double Longitude { get; }
		public override string ToString() => Latitude + "," + Longitude;
	}

	public struct Distance
	{
		public Distance(double meters) { Meters = meters; }
		public double Meters { get; }
		public double Kilometers => Meters / 1000;
		public static Distance FromKilometers(double kilometers) => new Distance(kilometers * 1000);
	}

	public sealed class MapSpan
	{
		const double EarthCircumferenceKm = 6371 * 2 * Math.PI;
		const double MinimumRangeDegrees = 0.001 / EarthCircumferenceKm * 360; // one metre

		public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
		{
			Center = center;
			LatitudeDegrees = Math.Min(Math.Max(latitudeDegrees, MinimumRangeDegrees), 90.0);
			LongitudeDegrees = Math.Min(Math.Max(longitudeDegrees, MinimumRangeDegrees), 180.0);
		}

		public Position Center { get; }
		public double LatitudeDegrees { get; }
		public double LongitudeDegrees { get; }

		// half the smaller side of the span
		public Distance Radius => new Distance(1000 * Math.Min(EarthCircumferenceKm * LatitudeDegrees / 360, LatitudeCircumferenceKm(Center) * LongitudeDegrees / 360) / 2);

		public static MapSpan FromCenterAndRadius(Position center, Distance radius) =>
			new MapSpan(center, 2 * radius.Kilometers / EarthCircumferenceKm * 360, 2 * radius.Kilometers / LatitudeCircumferenceKm(center) * 360);

		static double LatitudeCircumferenceKm(Position p) => EarthCircumferenceKm * Math.Cos(p.Latitude * Math.PI / 180.0);

		public override bool Equals(object obj) => obj is MapSpan s && s.Center.Equals(Center) && s.LatitudeDegrees == LatitudeDegrees && s.LongitudeDegrees == LongitudeDegrees;
		public override int GetHashCode() => Center.GetHashCode() ^ LatitudeDegrees.GetHashCode() ^ LongitudeDegrees.GetHashCode();
		public override string ToString() => Center + " " + LatitudeDegrees + "x" + LongitudeDegrees;
	}

	public class Map : View
	{
		public const string MoveToRegionMessage = "MapMoveToRegion";

		public static readonly BindableProperty IsShowingUserProperty = BindableProperty.Create(nameof(IsShowingUser), typeof(bool), typeof(Map), false);

		MapSpan visibleRegion;

		public Map() : this(new MapSpan(new Position(41.890202, 12.492049), 0.1, 0.1)) { }

		public Map(MapSpan region)
		{
			LastMoveToRegion = region;
			VerticalOptions = HorizontalOptions = LayoutOptions.FillAndExpand;
		}

		public bool IsShowingUser { get => (bool)GetValue(IsShowingUserProperty); set => SetValue(IsShowingUserProperty, value); }

		// the region last asked for (the renderer moves its camera there when it starts)
		public MapSpan LastMoveToRegion { get; private set; }

		// the region the renderer's camera shows; set by the renderer through SetVisibleRegion
		public MapSpan VisibleRegion => visibleRegion;

		public void MoveToRegion(MapSpan mapSpan)
		{
			if (mapSpan == null) throw new ArgumentNullException(nameof(mapSpan));
			LastMoveToRegion = mapSpan;
			MessagingCenter.Send(this, MoveToRegionMessage, mapSpan);
		}

		/// <summary>
		/// This method is public in this stub. In Xamarin.Forms.Maps it is internal and called by
		/// the platform renderers, so app code there cannot set the visible region.
		/// </summary>
		public void SetVisibleRegion(MapSpan region)
		{
			if (Equals(visibleRegion, region)) return;
			OnPropertyChanging(nameof(VisibleRegion));
			visibleRegion = region;
			OnPropertyChanged(nameof(VisibleRegion));
		}
	}
}
