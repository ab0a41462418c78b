/*
 * Static data-access layer over five SQLite connections: cities, cars with their history, fuel
 * stations (sites), fuel types and brands, and prices. Each connection is opened through the
 * platform ISQLite service, which DependencyService resolves. The matching Load*DB task must
 * complete before its query methods run, because those use the static connection fields directly.
 * Each connection's calls are serialized by its own lock object, and methods that touch both sites
 * and prices take the two locks one after another, not nested. Sites with negative ids are local
 * stations that UpdateSiteWithNewId later moves to a permanent id, together with their prices and
 * map state.
 */
using SolroNia.Models.Core;
using SolroNia.Models.Map;
using SolroNia.ViewModels;
using SolroNia.Views;
using SolroNia.Views.Map;
using SQLite;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
namespace SolroNia.Models
{
    public static class Database
    {


        /// <summary>
        /// One lock object per connection field below, so work on one database does not block
        /// another. Each method locks only the object for the connection it is using at that
        /// moment.
        /// </summary>
        static readonly object LockerCity = new object();

        static readonly object LockerCar = new object();

        static readonly object LockerSite = new object();

        static readonly object LockerFuel = new object();

        static readonly object LockerPrice = new object();

        /// <summary>
        /// Resolved with DependencyService.Get, so an implementation must be registered for the
        /// running platform. It receives only a file name such as cities.db and yields an open
        /// connection.
        /// </summary>
        public interface ISQLite
        {
            Task<SQLiteConnection> GetConnection(string file);
        }

        /// <summary>
        /// These stay null until the matching Load*DB task has finished. The accessors dereference
        /// them without a check, so an early call throws, and many methods turn that exception into
        /// an empty result.
        /// </summary>
        public static SQLiteConnection cityDB = null;
        public static SQLiteConnection carDB = null;
        public static SQLiteConnection siteDB = null;
        public static SQLiteConnection fuelDB = null;
        public static SQLiteConnection priceDB = null;




        /// <summary>
        /// Opens cities.db and caches the whole states table in State.states, ordered by id. The
        /// table is only read and never created, so the file must already contain it.
        /// </summary>
        public async static Task LoadCitiesDB()
        {
            cityDB = await DependencyService.Get<ISQLite>().GetConnection("cities.db");
            lock (LockerCity)
            {
                State.states = cityDB.Query<State>("SELECT * FROM [states] ORDER BY [id] ASC");
                foreach (State state in State.states)
                {
                    // States with ids 1..N become 0..N-1. Each call re-queries fresh objects, so
                    // loading twice does not shift the ids twice.
                    state.id -= 1; // Denk an die Arrays in der City( name[]..., die sind bei 0 anstatt 1 begonnen
                }
            }
        }

        /// <summary>
        /// The trimmed prefix gets a trailing % for LIKE, so "Ber " becomes "Ber%", and at most 50
        /// rows come back. A null prefix throws inside the try and yields an empty list.
        /// </summary>
        public static List<City> GetCitiesStartingWith(string prefix)
        {
            try
            {
                lock (LockerCity)
                {
                    return cityDB.Query<City>("SELECT * FROM [cities] WHERE [name] LIKE ? LIMIT 50", prefix.Trim() + "%");
                }
            }
            catch(Exception ex) { }

            return new List<City>();
        }


        /// <summary>
        /// Opens cars.db and creates the MyCar and History tables if they do not exist yet.
        /// </summary>
        public async static Task LoadCarDB()
        {
            carDB = await DependencyService.Get<ISQLite>().GetConnection("cars.db");
            carDB.CreateTable<MyCar>();
            carDB.CreateTable<History>();
        }



        /// <summary>
        /// Returns all cars in whatever order SQLite returns them, since there is no ORDER BY. Any
        /// failure yields an empty list.
        /// </summary>
        public static List<MyCar> GetCars()
        {
            lock (LockerCar)
            {
                try
                {
                    return carDB.Query<MyCar>("SELECT * FROM [MyCar]");
                }
                catch(Exception ex) { }
                
                return new List<MyCar>();
            }
        }

        /// <summary>
        /// Runs the same query as GetCars and keeps only the names, in row order. Because the
        /// result is built locally, a failure returns an empty list rather than a partial one.
        /// </summary>
        public static List<string> GetCarsAsStrings()
        {
            lock (LockerCar)
            {
                try
                {
                    List<MyCar> cars = carDB.Query<MyCar>("SELECT * FROM [MyCar]");
                    List<string> res = new List<string>();
                    foreach (MyCar car in cars)
                    {
                        res.Add(car.name);
                    }
                    return res;
                }
                catch (Exception ex) { }

                return new List<string>();
            }
        }

        /// <summary>
        /// The bounds may be passed in either order, because Math.Min and Math.Max sort them: (500,
        /// 100) selects times from 100 to 500 inclusive. Rows are sorted by odometer, highest
        /// first. There is no try here, so database errors reach the caller.
        /// </summary>
        public static ObservableCollection<History> GetCarHistory(int car_id, int minDate, int maxDate)
        {
            lock (LockerCar)
            {
                ObservableCollection<History> res = new ObservableCollection<History>();
                string min;
                string max;
                min = "" + Math.Min(minDate, maxDate);
                max = "" + Math.Max(minDate, maxDate);
                foreach (History h in carDB.Query<History>("SELECT * FROM [History] WHERE [car_id]=" + car_id + " AND [time]>=" + min + " AND [time]<=" + max + " ORDER BY [odometer] DESC"))
                {
                    res.Add(h);
                }
                return res;
            }
        }

        /// <summary>
        /// Returns the first row with that id, or null if there is none or the query fails.
        /// </summary>
        public static MyCar GetCarFromID(int id)
        {
            lock (LockerCar)
            {
                try
                {
                    List<MyCar> cars = carDB.Query<MyCar>("SELECT * FROM [MyCar] WHERE [id]=" + id);
                    if (cars != null && cars.Count > 0)
                    {
                        return cars[0];
                    }
                }
                catch(Exception ex) { }

                return null;
            }
        }

        /// <summary>
        /// GetCars takes the car lock, so none is needed here. The first row is simply whatever
        /// SQLite returns first, and the result is null when no car is stored.
        /// </summary>
        public static MyCar GetFirstCar()
        {
            List<MyCar> cars = GetCars();
            if (cars != null && cars.Count > 0)
            {
                return cars[0];
            }
            return null;
        }

        /// <summary>
        /// Matches the name exactly and case-sensitively. A null name is searched as the empty
        /// string.
        /// </summary>
        public static MyCar GetCarFromName(string name)
        {
            lock (LockerCar)
            {
                try
                {
                    List<MyCar> cars = carDB.Query<MyCar>("SELECT * FROM [MyCar] WHERE [name]=?", name ?? "");
                    if (cars != null && cars.Count > 0)
                    {
                        return cars[0];
                    }
                }
                catch(Exception ex) { }

                return null;
            }
        }

        /// <summary>
        /// Both sides are lowercased, so "Golf" matches a stored "golf". A null name throws in
        /// ToLower inside the try, and the method returns false.
        /// </summary>
        public static bool DoesCarExist(string name)
        {
            lock (LockerCar)
            {
                try
                {
                    MyCar car = carDB.FindWithQuery<MyCar>("SELECT * FROM [MyCar] WHERE LOWER([name])=?", name.ToLower());
                    if (car != null)
                    {
                        return true;
                    }
                }
                catch(Exception ex) { }

                return false;
            }
        }

        /// <summary>
        /// Updates the row that has the same primary key as c. Failures are ignored.
        /// </summary>
        public static void UpdateCar(MyCar c)
        {
            lock (LockerCar)
            {
                try
                {
                    carDB.Update(c);
                }
                catch (Exception ex) { }
            }
        }

        /// <summary>
        /// Inserts the car and then looks it up again by name. Any exception from either step is
        /// dropped without feedback.
        /// </summary>
        public static void SaveNewCar(MyCar c)
        {
            lock (LockerCar)
            {
                try
                {
                    carDB.Insert(c);
                    MyCar cNew = carDB.FindWithQuery<MyCar>("SELECT * FROM [MyCar] WHERE [name]=?", c.name ?? "");
                    if (cNew != null)
                    {
                        c = cNew;
                    }
                }
                catch (Exception ex) { }
            }
        }

        /// <summary>
        /// Deletes the car first, then all History rows that carry its car_id. If the first delete
        /// throws, the history rows remain.
        /// </summary>
        public static void DeleteCar(MyCar c)
        {
            lock (LockerCar)
            {
                try
                {
                    carDB.Delete(c);
                    carDB.Query<History>("DELETE FROM [History] WHERE [car_id]=" + (c.id));
                }
                catch (Exception ex) { }
            }
        }



        /// <summary>
        /// Opens sites3.db and creates the Site table if it is missing.
        /// </summary>
        public async static Task LoadSiteDB()
        {
            siteDB = await DependencyService.Get<ISQLite>().GetConnection("sites3.db");
            siteDB.CreateTable<Site>();
        }

        /// <summary>
        /// Loads all sites by ascending id and passes each object to Crypt.DecryptSite, discarding
        /// that call's return value. There is no try here, so errors reach the caller.
        /// </summary>
        public static List<Site> GetAllSites() // Alle Sites abholen
        {
            lock (LockerSite)
            {
                List<Site> sites = siteDB.Query<Site>("SELECT * FROM [Site] ORDER BY id");
                if (sites == null) return new List<Site>();
                for (int i = 0; i < sites.Count; i++)
                {
                    Crypt.DecryptSite(sites[i]);
                }
                return sites;
            }
        }

        /// <summary>
        /// Stores the value returned by Crypt.EncryptSite, which is the stored form that
        /// GetAllSites later passes through Crypt.DecryptSite.
        /// </summary>
        public static void SaveSite(Site s)
        {
            lock (LockerSite)
            {
                try
                {
                    siteDB.InsertOrReplace(Crypt.EncryptSite(s)); // Macht ein UPSERT, ersetzt also den Wert falls dieser schon vorhanden ist
                }
                catch (Exception ex) { }
            }
        }


        /// <summary>
        /// Removes the site row and then its prices under the same station id. The two locks are
        /// taken one after the other, so another thread can briefly see the site gone while its
        /// prices still exist.
        /// </summary>
        public static void DeleteSite(Site s)
        {
            lock (LockerSite)
            {
                try
                {
                    siteDB.Query<Site>("DELETE FROM [Site] WHERE [id]=" + (s.id));
                }
                catch (Exception ex) { }
            }

            lock (LockerPrice)
            {
                try
                {
                    priceDB.Query<Price>("DELETE FROM [Price] WHERE [station]=" + (s.id));
                }
                catch (Exception ex) { }
            }
        }

        /// <summary>
        /// Scans the in-memory StationList rather than siteDB, so it finds only stations already
        /// loaded there. It returns the first match.
        /// </summary>
        public static Site GetSiteFromID(int id)
        {
            foreach (Site s in StationList.Current.AllStations)
            {
                if (s.id == id) return s;
            }
            return null;
        }

        /// <summary>
        /// Negative ids, such as those handed out by GetNewId, mark stations not yet known to the
        /// server. These stations are gathered from the in-memory list.
        /// </summary>
        public static List<Site> GetStationsToUpload()
        {
            List<Site> upload = new List<Site>();

            foreach (Site s in StationList.Current.AllStations)
            {
                if (s.id < 0)
                {
                    upload.Add(s);
                }
            }
            return upload;
        }

        /// <summary>
        /// Moves a station from its temporary id to newId. The site leaves StationList, its row
        /// under the old id is deleted, and any existing row under newId is deleted before the
        /// encrypted site is inserted. Its prices are then moved, and the details view and map pin
        /// are pointed at the new id. oldId is captured first because s.id is overwritten inside
        /// the try.
        /// </summary>
        public static void UpdateSiteWithNewId(Site s, int newId)
        {
            int oldId = s.id;

            lock (LockerSite)
            {
                StationList.Current.AllStations.Remove(s);

                try
                {
                    siteDB.Query<Site>("DELETE FROM [Site] WHERE [id]=" + (s.id)); // Den alten Eintrag löschen

                    s.id = newId;
                    // Clearing any row already stored under newId lets the following Insert
                    // succeed instead of failing on a duplicate key.
                    siteDB.Query<Site>("DELETE FROM [Site] WHERE [id]=" + (s.id)); // Den "neuen" Eintrag löschen

                    siteDB.Insert(Crypt.EncryptSite(s)); // und neu einfügen
                }
                catch (Exception ex) { }
            }

            lock (LockerPrice)
            {
                try
                {
                    // Moves every price row from oldId to newId. Without this step the prices
                    // would stay under the temporary negative id and would be skipped by
                    // GetStationIDsWithPricesToUpload.
                    priceDB.Query<Price>("UPDATE [Price] SET [station]='" + newId + "' WHERE [station]=" + (oldId));
                }
                catch (Exception ex) { }
            }

            // If the open details view shows this very object, reopening it refreshes the display
            // with the new id.
            if (StationDetails.Current != null && StationDetails.Current.isOpen && StationDetails.Current.GetCurrentStation() == s)
            {
                StationDetails.Current.OpenStation(s);
            }

            // Puts the station back into the in-memory list it was removed from at the start.
            StationList.InsertInToFullSiteList(s);
            // Pins are keyed by id, so the old pin is removed and a selection on it moves to the
            // new id. The pin for the new id, if MyMap returns one, is then updated.
            MyMap.Current.RemoveMapPin(oldId);
            if(MyMap.Current.currentlySelectedPinId == oldId)
            {
                MyMap.Current.currentlySelectedPinId = s.id;
            }
            CustomMapPin cmp = MyMap.Current.GetCustomMapPin(s.id);
            if(cmp != null)
            {
                cmp.Update();
            }
        }

        /// <summary>
        /// Returns -1000000, or one below the lowest stored id if that is smaller. For example, a
        /// lowest id of -1000003 gives -1000004, while a lowest id of 5 gives Math.Min(-1000000, 4)
        /// = -1000000. Leftover prices under the chosen id are deleted so the new station starts
        /// without any. The site query has no try, so its errors propagate.
        /// </summary>
        public static int GetNewId()
        {
            int newId = -1000000;

            lock (LockerSite)
            {
                List<Site> lowest = siteDB.Query<Site>("SELECT * FROM [Site] ORDER BY id ASC LIMIT 1");
                if (lowest.Count > 0)
                {
                    newId = Math.Min(newId, lowest[0].id - 1);
                }
            }

            lock (LockerPrice)
            {
                try
                {
                    priceDB.Query<Price>("DELETE FROM [Price] WHERE [station]=" + (newId));
                }
                catch (Exception ex) { }
            }

            return newId;
        }





        /// <summary>
        /// Opens fuels3.db without creating tables, so FuelType and FuelBrand must already exist in
        /// the file. Otherwise the getters below return empty lists.
        /// </summary>
        public async static Task LoadFuelDB()
        {
            fuelDB = await DependencyService.Get<ISQLite>().GetConnection("fuels3.db");
        }

        public static List<FuelType> GetFuelTypes()
        {
            lock (LockerFuel)
            {
                try
                {
                    return fuelDB.Query<FuelType>("SELECT * FROM [FuelType]");
                }
                catch (Exception ex) { }

                return new List<FuelType>();
            }
        }

        /// <summary>
        /// Returns the queried list on success and a new empty list on failure.
        /// </summary>
        public static List<FuelBrand> GetFuelBrands()
        {
            List<FuelBrand> fuelBrands = null;
            lock (LockerFuel)
            {
                try
                {
                    fuelBrands = fuelDB.Query<FuelBrand>("SELECT * FROM [FuelBrand]");
                    return fuelBrands;
                }
                catch (Exception ex)
                {
                    fuelBrands = new List<FuelBrand>();
                }
            }
            return fuelBrands;
        }




        /// <summary>
        /// Opens siteprices2.db and creates the Price table. It then deletes rows whose time is
        /// below Time.UtcNow() minus 2,592,000, which is 30*24*60*60.
        /// </summary>
        public async static Task LoadPricesDB()
        {
            priceDB = await DependencyService.Get<ISQLite>().GetConnection("siteprices2.db");
            priceDB.CreateTable<Price>();
            lock (LockerPrice)
            {
                try
                {
                    int min = (int)(Time.UtcNow() - (30*24*60*60)); /// Einmal Monat
                    priceDB.Query<Price>("DELETE FROM [Price] WHERE [time]<" + min);
                }
                catch (Exception ex) { }
            }
        }

        /// <summary>
        /// Replaces any rows for the same station and fuel with p. Delete and insert run under one
        /// lock, so no other price call can interleave between them. If either step fails, a crash
        /// URL carrying the version, station, price and exception text is passed to Downloader.Get
        /// on a background task. The insert is still attempted after a failed delete.
        /// </summary>
        public static void SavePrice(Price p)
        {
            lock (LockerPrice)
            {
                try
                {
                    priceDB.Query<Price>("DELETE FROM [Price] WHERE [station]=" + p.station + " AND [fuel]=" + p.fuel);
                    // yii2 hat leider soch doofes ON DUPLICATE KEY UPDATE
                    // Daher müssen wir das doofe INSERT selber machen... :(
                    // Schreckliches Flickwerk
                }
                catch (Exception ex) { Task.Run(() => Downloader.Get(Kore.url + "crash.php?ver=" + Kore.Ver + "&station=" + p.station + "&price=" + p.price + "&exception=" + Kore.UrlEncode("DB 353: " + ex.ToString()))); }

                try
                {
                    priceDB.Insert(p);
                }
                catch (Exception ex) { Task.Run(() => Downloader.Get(Kore.url + "crash.php?ver=" + Kore.Ver + "&station=" + p.station + "&price=" + p.price + "&exception=" + Kore.UrlEncode("DB 358: " + ex.ToString()))); }
            }
        }

        /// <summary>
        /// Never returns null. When no row exists or the query fails, it returns a new
        /// Price(station, fuel) that is not saved.
        /// </summary>
        public static Price GetPriceWhere(int station, int fuel)
        {
            lock (LockerPrice)
            {
                try
                {
                    List<Price> result = priceDB.Query<Price>("SELECT * FROM [Price] WHERE [station]=" + station + " AND [fuel]=" + fuel + " LIMIT 1");
                    if (result.Count > 0)
                    {
                        return result[0];
                    }
                }
                catch (Exception ex) { }
            }

            return new Price(station, fuel);
        }

        /// <summary>
        /// Unlike the other getters, this returns null on failure, so callers must check for it.
        /// </summary>
        public static List<Price> GetPriceWhereFuel(int fuel)
        {
            lock (LockerPrice)
            {
                try
                {
                    return priceDB.Query<Price>("SELECT * FROM [Price] WHERE [fuel]=" + fuel);
                }
                catch (Exception ex) { }
            }
            return null;
        }

        /// <summary>
        /// Collects distinct station ids that have pending prices (update=1). Only positive ids
        /// qualify, so stations still on temporary ids wait until UpdateSiteWithNewId moves their
        /// prices. Only the station column is selected, and only that field of each Price is read.
        /// </summary>
        public static List<int> GetStationIDsWithPricesToUpload()
        {
            lock (LockerPrice)
            {
                try
                {
                    List<Price> result = priceDB.Query<Price>("SELECT station FROM [Price] WHERE [update]=1 AND [station]>0 GROUP BY [station]");
                    if (result != null && result.Count > 0)
                    {
                        List<int> stationIds = new List<int>();
                        foreach(Price p in result)
                        {
                            stationIds.Add(p.station);
                        }
                        return stationIds;
                    }
                }
                catch (Exception ex) { }
            }
            return new List<int>();
        }

        /// <summary>
        /// Returns the pending rows for one station, or an empty list if there are none or the
        /// query fails.
        /// </summary>
        public static List<Price> GetPricesToUpload(int station)
        {
            lock (LockerPrice)
            {
                try
                {
                    List<Price> result = priceDB.Query<Price>("SELECT * FROM [Price] WHERE [station]=" + station + " AND [update]=1");
                    if (result.Count > 0)
                    {
                        return result;
                    }
                }
                catch (Exception ex) { }
            }
            return new List<Price>();
        }

        /// <summary>
        /// Sets update to 0 for every price of the station, whatever its current flag.
        /// </summary>
        public static void RemovePriceUpdateWhere(int station)
        {
            lock (LockerPrice)
            {
                try
                {
                    priceDB.Query<Price>("UPDATE [Price] SET [update]='0' WHERE [station]=" + station); // [update]=0, also wurde gesendet
                }
                catch (Exception ex) { }
            }
        }

        /// <summary>
        /// Sets update to 0 on every pending row, across all stations.
        /// </summary>
        public static void ClearAllUpdateTags()
        {
            lock (LockerPrice)
            {
                try
                {
                    priceDB.Query<Price>("UPDATE [Price] SET [update]='0' WHERE [update]='1'"); // [update]=0, also wurde gesendet
                }
                catch (Exception ex) { }
            }
        }


        /// <summary>
        /// An id of 0 means the entry is inserted as new; any other id updates the existing row by
        /// key.
        /// </summary>
        public static void SaveHistory(History h)
        {
            if (h.id == 0)
            {
                InsertHistory(h);
            }
            else
            {
                UpdateHistory(h);
            }
        }

        /// <summary>
        /// First removes any entry of the same car with identical odometer and time, so saving the
        /// same reading twice leaves a single row.
        /// </summary>
        public static void SaveHistoryWithoutDuplicate(History h)
        {
            lock (LockerCar)
            {
                try
                {
                    carDB.Query<History>("DELETE FROM [History] WHERE [car_id]=" + h.car_id + " AND [odometer]=" + h.odometer + " AND [time]=" + h.time);
                    carDB.Insert(h);
                }
                catch (Exception ex) { }
            }
        }

        /// <summary>
        /// On failure, builds a crash URL from the version and exception text and passes it to
        /// Downloader.Get on a background task.
        /// </summary>
        private static void InsertHistory(History h)
        {
            lock (LockerCar)
            {
                try
                {
                    carDB.Insert(h);
                }
                catch (Exception ex) { Task.Run(() => Downloader.Get(Kore.url + "crash.php?ver=" + Kore.Ver + "&station=123&price=123&exception=" + Kore.UrlEncode("DB 459: " + ex.ToString()))); }
            }
        }

        /// <summary>
        /// Reports failures in the same way as InsertHistory, with a different prefix in the
        /// exception text.
        /// </summary>
        private static void UpdateHistory(History h)
        {
            lock (LockerCar)
            {
                try
                {
                    carDB.Update(h);
                }
                catch (Exception ex) { Task.Run(() => Downloader.Get(Kore.url + "crash.php?ver=" + Kore.Ver + "&station=123&price=123&exception=" + Kore.UrlEncode("HE 369: " + ex.ToString()))); }
            }
        }

        /// <summary>
        /// Deletes the row that has h's primary key. Errors are ignored.
        /// </summary>
        public static void DeleteHistory(History h)
        {
            lock (LockerCar)
            {
                try
                {
                    carDB.Delete(h);
                }
                catch (Exception ex) { }
            }
        }
    }
}
