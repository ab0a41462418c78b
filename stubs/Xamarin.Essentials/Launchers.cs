// Stand-in for Xamarin.Essentials Clipboard, Launcher, Browser, PhoneDialer and maps navigation: each hand-off to another app is one line on Console.Out.
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
	public static class Clipboard
	{
		public static Task SetTextAsync(string text) { Console.Out.WriteLine("clipboard: " + text); return Task.CompletedTask; }
	}

	public static class Launcher
	{
		public static Task OpenAsync(Uri uri) { Console.Out.WriteLine("open: " + uri); return Task.CompletedTask; }
	}

	public enum BrowserLaunchMode { SystemPreferred, External }
	public enum BrowserTitleMode { Default, Show, Hide }

	public class BrowserLaunchOptions
	{
		public BrowserLaunchMode LaunchMode { get; set; }
		public BrowserTitleMode TitleMode { get; set; }
	}

	public static class Browser
	{
		public static Task OpenAsync(string uri) => OpenAsync(uri, new BrowserLaunchOptions());
		/// <summary>
		/// The options are ignored here, unlike Xamarin.Essentials, where SystemPreferred opens an
		/// in-app browser tab and External hands off to the browser app.
		/// </summary>
		public static Task OpenAsync(string uri, BrowserLaunchOptions options) { Console.Out.WriteLine("open: " + uri); return Task.CompletedTask; }
	}

	public static class PhoneDialer
	{
		public static void Open(string number)
		{
			if (string.IsNullOrWhiteSpace(number)) throw new ArgumentNullException(nameof(number));
			Console.Out.WriteLine("dial: " + number);
		}
	}

	public enum NavigationMode { None, Driving, Transit }

	public class MapLaunchOptions
	{
		public string Name { get; set; }
		public NavigationMode NavigationMode { get; set; }
	}

	public partial class Location
	{
		public Task OpenMapsAsync(MapLaunchOptions options)
		{
			Console.Out.WriteLine("navigate: " + Latitude.ToString(CultureInfo.InvariantCulture) + "," + Longitude.ToString(CultureInfo.InvariantCulture) + " " + options?.Name + " " + (options?.NavigationMode ?? NavigationMode.None));
			return Task.CompletedTask;
		}
	}
}
