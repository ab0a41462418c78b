/*
 * Starts the Android app and hosts the Xamarin.Forms application. OnCreate stores this activity
 * and its saved bundle in static fields and checks Google Play services once, putting the result
 * in MainPage.IsGoogleServices. That flag decides whether a one-time clear of the Google Maps
 * cache runs and whether the ads SDK starts. The Forms, Maps, Essentials and CurrentActivity
 * plugins are then set up, the launch intent's data string goes to MainPage.StartupUri, and App is
 * loaded. Permission results are passed on to the Permissions plugin.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using SolroNia.Droid;
using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.Models.Map;
using SolroNia.Views.Map;
using static SolroNia.Views.Map.MyMapGMS;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Application = Xamarin.Forms.Application;
using Color = Xamarin.Forms.Color;
using Math = System.Math;
using Platform = Xamarin.Essentials.Platform;

namespace SolroNia.Droid
{
	/// <summary>
	/// Declaring orientation and screen size changes means rotation does not recreate the activity,
	/// so OnCreate does not run again and the static fields are not reset then.
	/// </summary>
	[Activity(Label = "SolroNia", Icon = "@mipmap/icon", Theme = "@style/SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, Exported = true)]
	public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
	{
		/// <summary>
		/// Set again on each OnCreate, so it points to the newest instance.
		/// </summary>
		public static MainActivity Current;
		/// <summary>
		/// Null on a fresh start, when Android passes no saved bundle.
		/// </summary>
		public static Bundle savedState;
		protected override void OnCreate(Bundle savedInstanceState)
		{
			Current = this;

			base.OnCreate(savedInstanceState);
			// Switches from the splash theme named in the attribute to the main theme.
			SetTheme(Resource.Style.MainTheme);
			savedState = savedInstanceState;
			// Must be set before the two checks below, which both read it.
			MainPage.IsGoogleServices = IsGoogleServicesInstalled();

			if (MainPage.IsGoogleServices)
			{
				FixGoogleMapBug();
			}

			//MobileAds
			if (Xamarin.Essentials.DeviceInfo.Version.Major >= 6)
			{
				// Ads are skipped below major version 6. On version 6 they are also skipped for
				// the manufacturer string shown here, so version 6 from that maker is skipped
				// while version 7 starts ads if Play services is present.
				if (Xamarin.Essentials.DeviceInfo.Manufacturer.ToLower() != "oppo" || Xamarin.Essentials.DeviceInfo.Version.Major >= 7)
				{
					if (MainPage.IsGoogleServices)
					{
						Android.Gms.Ads.MobileAds.Initialize(this);
					}
				}
			}

			// Forms must be initialised before LoadApplication builds App.
			global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
			global::Xamarin.FormsMaps.Init(this, savedInstanceState);
			Xamarin.Essentials.Platform.Init(this, savedInstanceState);
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Init(this, savedInstanceState);
			// Null when the activity was opened without a data URI.
			MainPage.StartupUri = Intent.DataString;
			LoadApplication(new App());
			// Pan keeps the window size and shifts the content up when the soft keyboard opens.
			Xamarin.Forms.PlatformConfiguration.AndroidSpecific.Application.UseWindowSoftInputModeAdjust(Xamarin.Forms.Application.Current.On<Xamarin.Forms.PlatformConfiguration.Android>(), WindowSoftInputModeAdjust.Pan);
		}

		// https://stackoverflow.com/questions/51387302/how-to-invalidate-google-maps-android-cache
		private void FixGoogleMapBug()
		{
			try
			{
				// This preference file only serves as a marker. "fixed2" is written after all four
				// deletions, so the cleanup runs once per install. If any step throws, the catch
				// swallows the error and the cleanup is tried again on the next launch.
				ISharedPreferences preferences = GetSharedPreferences("google_bug_154855417", FileCreationMode.Private);
				if (!preferences.Contains("fixed2"))
				{
					var folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
					var zoomTablesFile = System.IO.Path.Combine(folder, "ZoomTables.data");
					var clientParamsFile = System.IO.Path.Combine(folder, "SavedClientParameters.data.cs");
					var paramsV1File = System.IO.Path.Combine(folder, "DATA_ServerControlledParametersManager.data.v1." + this.BaseContext.PackageName);
					var paramsV2File = System.IO.Path.Combine(folder, "DATA_ServerControlledParametersManager.data." + this.BaseContext.PackageName);

					// File.Delete does not throw when a file is missing, so absent cache files do
					// not stop the marker from being written.
					System.IO.File.Delete(zoomTablesFile);
					System.IO.File.Delete(clientParamsFile);
					System.IO.File.Delete(paramsV2File);
					System.IO.File.Delete(paramsV1File);
					preferences.Edit().PutBoolean("fixed2", true).Apply();
				}
			}
			catch (Exception)
			{
			}
		}

		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
		{
			// Forwarded so that permission requests made through the plugin get their results.
			Plugin.Permissions.PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
		}
		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);
		}

		public bool IsGoogleServicesInstalled()
		{
			// Any result other than Success, such as missing, outdated or disabled, counts as not
			// installed.
			int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
			if (resultCode != ConnectionResult.Success)
			{
				return false;
			}
			else
			{
				return true;
			}
		}
	}
}
