/*
 * Finds the device position, keeps it in the shared UserLocation, centres the map on it and
 * recomputes each site's distance and direction when it changes. FindMyLocationAsync checks or
 * requests location permission, takes the last known position for a quick answer, then asks for a
 * fresh fix and updates map and distances after each. The Searching flag keeps a second call from
 * running alongside the first unless forceSearch is passed. SetSiteDistances reads UserLocation,
 * so it is only called once a position has been stored.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using SolroNia.Views;
using SolroNia.Views.Core;
using SolroNia.Views.Map;
using Plugin.Permissions.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PermissionStatus = Plugin.Permissions.Abstractions.PermissionStatus;

namespace SolroNia.Models.Map
{
    public static class MyLocation
    {
        public static Location UserLocation;

        public static bool Searching = false;

        public static async Task FindMyLocationAsync(bool withToast = true, bool forceSearch = false, bool moveMap = true)
        {
            // A copy of the previous position, so that later steps can tell whether a new fix
            // actually moved.
            SolroNia.Models.Location oldLocation = null;

            if (UserLocation != null)
            {
                oldLocation = new Location(UserLocation.lat, UserLocation.lng);
            }

            // The "finding" toast appears only on a first search that will move the map, and it
            // shows even if the guard below then returns.
            if (withToast && moveMap && UserLocation == null)
            {
                Toast.Show(MainPage.Current, "Finding your location...");
            }

            // abort if search already taking place. maybe one started on app start and settings were changed before it was finished
            if (!forceSearch && Searching)
            {
                return;
            }

            // Set only after the guard. It is cleared at the end, which is always reached because
            // every exception below is caught.
            Searching = true;

            // check for services or permissions
            try
            {
                var status = await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Location);

                // Permission is requested only when it is not already granted, and the status is
                // then read from the result for Location.
                if (status != PermissionStatus.Granted)
                {
                    var results = await Plugin.Permissions.CrossPermissions.Current.RequestPermissionsAsync(Plugin.Permissions.Abstractions.Permission.Location);
                    status = results[Plugin.Permissions.Abstractions.Permission.Location];
                }

                if (status == PermissionStatus.Granted)
                {
                    try 
                    {
                        // Any failure of the last known lookup is swallowed so that the fresh fix
                        // below is still tried.
                        var lastKnownLocation = await Geolocation.GetLastKnownLocationAsync();

                        if (lastKnownLocation != null)
                        {
                            UserLocation = new Location(lastKnownLocation.Latitude, lastKnownLocation.Longitude);

                            // Map calls are sent to the main thread. With moveMap false only the
                            // user marker is updated; otherwise the map shows a 5 km radius around
                            // the user.
                            Device.BeginInvokeOnMainThread(() => {
                                if (moveMap)
                                {
                                    MyMap.Current.MoveToRegion(Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(
                                        new Xamarin.Forms.Maps.Position(UserLocation.lat, UserLocation.lng),
                                        Xamarin.Forms.Maps.Distance.FromKilometers(5)));
                                }
                                MyMap.Current.ShowUserLocation(UserLocation);
                            });

                            // Distances are recomputed only on a new or moved position; a fix with
                            // the same lat and lng as before skips the loop over all stations.
                            if (oldLocation == null || UserLocation.lat != oldLocation.lat || UserLocation.lng != oldLocation.lng)
                            {
                                SetSiteDistances();
                            }

                            // Moves the baseline to the last known position, so the fresh fix
                            // below recomputes distances only if it differs from it.
                            oldLocation = new Location(UserLocation.lat, UserLocation.lng);
                        }
                    }
                    catch(Exception)
                    {

                    }

                    // Medium accuracy with a 10-second timeout. A null result leaves UserLocation
                    // as the last known value.
                    var request = new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10));
                    var location = await Geolocation.GetLocationAsync(request);

                    if (location != null)
                    {
                        UserLocation = new Location(location.Latitude, location.Longitude);

                        Device.BeginInvokeOnMainThread(() => {
                            if (moveMap)
                            {
                                MyMap.Current.MoveToRegion(Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(
                                    new Xamarin.Forms.Maps.Position(UserLocation.lat, UserLocation.lng),
                                    Xamarin.Forms.Maps.Distance.FromKilometers(5)));
                            }
                            MyMap.Current.ShowUserLocation(UserLocation);
                        });

                        if (oldLocation == null || UserLocation.lat != oldLocation.lat || UserLocation.lng != oldLocation.lng)
                        {
                            SetSiteDistances();
                        }
                    }
                    
                }
                else if (status != PermissionStatus.Unknown)
                {
                    // An Unknown status shows nothing; any other refused status shows the toast
                    // when withToast is set.
                    if (withToast)
                    {
                        Toast.Show(MainPage.Current, "Requires location permission.");
                    }
                }

            }
            catch (FeatureNotSupportedException)
            {
            }
            catch (FeatureNotEnabledException)
            {
            }
            catch (PermissionException)
            {
                if (withToast)
                {
                    Toast.Show(MainPage.Current, "Requires location permission.");
                }
            }
            catch (Exception)
            {
                if (withToast)
                {
                    Toast.Show(MainPage.Current, "Unable to find your location.");
                }
            }

            Searching = false;
        }

        public static void SetSiteDistances()
        {
            // Writes distance and direction into every site in the station list, so all of them
            // stay in step with the current position.
            foreach (Site s in StationList.Current.AllStations)
            {
                s.distanceToYou = MyLocation.UserLocation.DistanceTo(s.loc);
                s.directionToYou = MyLocation.UserLocation.DirectionTo(s.loc);
            }

            int sort = Preferences.Get("sort", 0);

            // Only a stored sort value of 1 refreshes the list; the default 0 and any other value
            // leave it as it is.
            if (sort == 1)
            {
                StationList.Current?.UpdateList();
            }
        }
    }
}
