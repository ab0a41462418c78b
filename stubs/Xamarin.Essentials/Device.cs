// Stand-in for Xamarin.Essentials AppInfo, DeviceInfo, DeviceDisplay, Connectivity and Platform on the phone the device plays.
using System;
using System.Reflection;

namespace Xamarin.Essentials
{
	public static class AppInfo
	{
		public static Version Version => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);
	}

	public static class DeviceInfo
	{
		public static Version Version => new Version(13, 0);
		public static string Manufacturer => "Google";
	}

	public struct DisplayInfo
	{
		public DisplayInfo(double width, double height, double density) { Width = width; Height = height; Density = density; }
		public double Width { get; }
		public double Height { get; }
		public double Density { get; }
	}

	public static class DeviceDisplay
	{
		public static DisplayInfo MainDisplayInfo { get; set; } = new DisplayInfo(1080, 2153, 2.625);
	}

	public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

	public static class Connectivity
	{
		/// <summary>
		/// Settable here and Internet by default, unlike Xamarin.Essentials, whose read-only value
		/// follows the phone's current connection.
		/// </summary>
		public static NetworkAccess NetworkAccess { get; set; } = NetworkAccess.Internet;
	}

	public static class Platform
	{
		static object activity;
		public static void Init(object activity, object bundle) => Platform.activity = activity;
	}
}
