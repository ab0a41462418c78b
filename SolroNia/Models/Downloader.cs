using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using SolroNia.Models.Core;
using SolroNia.Views;
using SolroNia.Views.Core;
using SolroNia.Views.Map;
using SolroNia.Views.Popups;
using Position = Xamarin.Forms.Maps.Position;

namespace SolroNia.Models {

    public class Downloader {

        static int downloadingPrices = 0;
        static bool uploadingOfflineContent = false;

        public static async Task<string> Get(string url) {
            try { using(HttpClient httpClient = new HttpClient()) { httpClient.Timeout = TimeSpan.FromSeconds(10); string result = await httpClient.GetStringAsync(new Uri(url, UriKind.Absolute)); httpClient.Dispose(); return result; } }
            catch(Exception) { }
            return null;
        }

        public static async Task<string> Post(string url, string[] keys, string[] data) { if(Xamarin.Essentials.Connectivity.NetworkAccess==Xamarin.Essentials.NetworkAccess.Internet) return await Xamarin.Forms.DependencyService.Get<IDownloaderControls>().Post(url, keys, data); return null; }

        public static async Task GetStationPrices(Site site, Action<bool> success=null) {
            List<Price> priceList = new List<Price>();
            String result = await Get(Kore.url+"getstationprices2.php?id="+site.id+"&ver="+Kore.Ver+"&device="+Xamarin.Essentials.Preferences.Get("Device_Id", ""));
            if(result!=null&&result.Length>14&&result.StartsWith("<data>")&&result.EndsWith(",</data>")) {
                result = result.Substring(6, result.Length-14);
                String[] prices = result.Split(',');
                while(Database.priceDB.IsInTransaction)
                    await Task.Delay(10);
                Database.priceDB.BeginTransaction();
                for(int i=0; i<prices.Length; i++) {
                    String[] priceData = prices[i].Split(':');
                    Price p = new Price();
                    p.station = site.id;
                    p.fuel = int.Parse(priceData[0]);
                    p.time = int.Parse(priceData[1]);
                    p.price = int.Parse(priceData[2]);
                    if(priceData.Length==4)
                        p.source = int.Parse(priceData[3]);
                    priceList.Add(p);
                    Database.SavePrice(p);
                }
                Database.priceDB.Commit();
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => { MyMap.Current?.UpdateMapPin(site); });
                site.updatedPricesTime = Time.UtcNow()+600; success?.Invoke(true);
            } else if(result!=null&&result.Length>0) {
                success?.Invoke(true);
            } else { success?.Invoke(false); }
        }

        public static async void GetNewStations() {
            bool getInitList = false;
#if getInitList
            getInitList = true;
#endif
            if(!getInitList&&Xamarin.Essentials.Preferences.Get("nextUpdateTime", 0)>Time.UtcNow()) //Only run every 12 hours.
                return;
            while(Database.siteDB.IsInTransaction) //We don't want to get interrupted by LoadVisibleStations. Its much quicker if we have exclusive access.
                await Task.Delay(10);
            if(getInitList) {
                Toast.Show(MainPage.Current, "Clearing database.", Toast.SHORT);
                Database.siteDB.BeginTransaction();
                foreach(Site s in Database.GetAllSites())
                    Database.DeleteSite(s);
                Database.siteDB.Commit();
                Toast.Show(MainPage.Current, "Starting download.", Toast.SHORT);
            }
            Database.siteDB.BeginTransaction();
            bool checkForUpdates = false;
            bool changesMade = false;
            do {
                string url = Kore.url+"getstations.php?ver="+Kore.Ver+"&time="+Xamarin.Essentials.Preferences.Get("lastUpdateTime", 1600763016)+"&device="+Xamarin.Essentials.Preferences.Get("Device_Id", "");
                if(getInitList) url = Kore.url+"getinitlist.php";
                string result = await Get(url);
                if(result!=null&&result.Trim()!=""&&result.Length>1) {
                    int utime;
                    if(getInitList) Toast.Show(MainPage.Current, "Download complete.", Toast.SHORT);
                    if(result.Contains("<fail>")) {
                        if(getInitList) Toast.Show(MainPage.Current, "Download failed. Try again.", Toast.SHORT);
                        Database.siteDB.Commit();
                        return;
                    }
                    XDocument xml;
                    try { xml = XDocument.Parse(result); } catch(Exception) { Database.siteDB.Commit(); return; }
                    foreach(XElement station in xml.Descendants("st")) {
                        try {
                            Site s = Database.GetSiteFromID(int.Parse(station.Attribute("id").Value));
                            if(s==null) s = new Site() { usertime = Time.UtcNow() };
                            s.id = int.Parse(station.Attribute("id").Value);
                            s.brand = int.Parse(station.Attribute("br").Value);
                            if(s.brand==100) s.name = station.Attribute("na").Value;
                            s.address = station.Attribute("ad").Value;
                            s.city = station.Attribute("su").Value;
                            s.state = int.Parse(station.Attribute("st").Value);
                            s.postcode = int.Parse(station.Attribute("pc").Value);
                            s.phone = station.Attribute("ph").Value;
                            s.lat = Double.Parse(station.Attribute("la").Value, Kore.cultureInfo);
                            s.lng = Double.Parse(station.Attribute("ln").Value, Kore.cultureInfo);
                            s.flags = int.Parse(station.Attribute("fl").Value);
                            Database.SaveSite(s);
                            changesMade=true;
                        } catch(Exception) { }
                    }
                    foreach(XElement station in xml.Descendants("del")) {
                        try {
                            Site s = Database.GetSiteFromID(int.Parse(station.Attribute("id").Value));
                            if(s!=null) {
                                Database.DeleteSite(s);
                                changesMade=true;
                            }
                        } catch(Exception) { }
                    }
                    int.TryParse(xml.Element("list").Attribute("time").Value, out utime);
                    if(utime<=0) { checkForUpdates=false; break; } else { checkForUpdates=true; Xamarin.Essentials.Preferences.Set("lastUpdateTime", utime); }
                    if(getInitList) {
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() => { Xamarin.Essentials.Clipboard.SetTextAsync(utime.ToString()); });
                        MainPage.Current.AddPopup(new QuestionPopup("Complete", "Get init list completed. "+utime+" has been copied to clipboard. Paste this into code and save DB file to resources.", "ok"), -1);
                    }
                    if(xml.Element("list").Attribute("more").Value=="1") checkForUpdates=true;
                    else checkForUpdates=false;
                } else checkForUpdates=false;
            } while(checkForUpdates);
            Database.siteDB.Commit();
            Xamarin.Essentials.Preferences.Set("nextUpdateTime", Time.UtcNow()+12*60*60);
            if(changesMade) {//Something has changed, we need to update the UI.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                    StationList.Current.AllStations = Database.GetAllSites();
                    if(StationEditor.Current?.isOpen ?? false) {
                        Site s = StationEditor.Current.BindingContext as Site;
                        if(s!=null&&!StationList.Current.AllStations.Contains(s)) {
                            StationEditor.Current.SlideOut(true, false, false);
                            StationDetails.Current?.Close();
                            Toast.Show(MainPage.Current, "Database updated.", Toast.SHORT);
                        }
                    }
                    if(StationPopup.Current?.isOpen ?? false)
                        StationPopup.Current?.Refresh();
                    MyMap.Current.UpdateMap(true);
                });
            }
        }

        public static void GetPrices(Position center, double radius) {
            if(downloadingPrices>0) {
                downloadingPrices=2;
                return;
            } else
                downloadingPrices=1;
            DownloadPrices(center, radius);
        }

        private static void DownloadPrices(Position center, double radius) {
            MainPage.Current.ShowLoading(true);
            Task.Run(async () => {
                int time = Time.UtcNow();
                bool needsRefresh = false;
                double totalRadius = radius+radius*0.1;
                double minLat = center.Latitude-totalRadius*0.5;
                double maxLat = minLat+totalRadius;
                double minLng = center.Longitude-totalRadius*0.5;
                double maxLng = minLng+totalRadius;
                List<Site> pricingStations = new List<Site>();
                List<Site> nearbyStations = MyMap.Current.GetSiteList(StationList.Current.AllStations, minLat, maxLat, minLng, maxLng);
                for(int i = 0; i < nearbyStations.Count; i++) {
                    if(nearbyStations[i].nextPriceTime<time) {
                        if(pricingStations.Count==0) {
                            minLat=maxLat=nearbyStations[i].lat;
                            minLng=maxLng=nearbyStations[i].lng;
                        } else {//Instead of using the fixed radius we'll get prices within a rectangle bounding the stations that we need pricing for. This will be more efficient when getPrices is called regularly as the map moves/scrolls (we won't be repricing stations that are already updated).
                            if(minLat>nearbyStations[i].lat) minLat=nearbyStations[i].lat;
                            if(maxLat<nearbyStations[i].lat) maxLat=nearbyStations[i].lat;
                            if(minLng>nearbyStations[i].lng) minLng=nearbyStations[i].lng;
                            if(maxLng<nearbyStations[i].lng) maxLng=nearbyStations[i].lng;
                        }
                        pricingStations.Add(nearbyStations[i]);
                    }
                }
                if(pricingStations.Count>0) {
                    minLat-=0.00001; maxLat+=0.00001; minLng-=0.00001; maxLng+=0.00001;//Adding a slight padding of 1 metre so the edges aren't on the rectangle. That would potentially cause issues as it creates an invalid set.
                    int fuel = FuelType.selected;
                    String result = await Get(Kore.url+"getprices2.php?ver="+Kore.Ver+"&fuel="+fuel.ToString()+"&minLat="+minLat.ToString(Kore.cultureInfo)+"&maxLat="+maxLat.ToString(Kore.cultureInfo)+"&minLng="+minLng.ToString(Kore.cultureInfo)+"&maxLng="+maxLng.ToString(Kore.cultureInfo)+"&device="+Xamarin.Essentials.Preferences.Get("Device_Id", ""));
                    if(result!=null&&result.Length>14&&fuel==FuelType.selected&&result.StartsWith("<data>")&&result.EndsWith("</data>")) {
                        needsRefresh = true;
                        int nextPriceTime = Time.UtcNow()+300;
                        for(int j = 0; j < pricingStations.Count; j++)
                            pricingStations[j].nextPriceTime = nextPriceTime;
                        String[] results = result.Substring(6, result.Length-13).Trim().Split(',');
                        while(Database.priceDB.IsInTransaction)
                            await Task.Delay(10);
                        Database.priceDB.BeginTransaction();
                        for(int j = 0; j < results.Length; j++) {
                            String[] dat = results[j].Split(':');
                            if(dat.Length==4) {
                                int station = Kore.StringToInt(dat[0]);
                                int timeUpdated = Kore.StringToInt(dat[1]);
                                int price = Kore.StringToInt(dat[2]);
                                int priceSource = Kore.StringToInt(dat[3]);
                                Price p = Database.GetPriceWhere(station, fuel);
                                if(p.time<timeUpdated) {
                                    p.time = timeUpdated; p.price = price; p.source = priceSource;
                                    Database.SavePrice(p);
                                }
                                Site s = StationList.GetSiteWithID(station);
                                if(s!=null) {
                                    if(s.price!=price||s.priceTime!=timeUpdated||s.priceSource!=priceSource) {
                                        s.price = price; s.priceTime = timeUpdated; s.priceSource = priceSource;
                                        Database.SaveSite(s);
                                    }
                                }
                            }
                        }
                        Database.priceDB.Commit();
                    } else {
                        int nextPriceTime = Time.UtcNow()+60;
                        for(int j = 0; j < pricingStations.Count; j++)
                            pricingStations[j].nextPriceTime = nextPriceTime;
                    }
                }
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => { FinishDownloadPrices(needsRefresh); MainPage.Current.ShowLoading(false); });
            });
        }

        private static void FinishDownloadPrices(bool needsRefresh) {
            if(needsRefresh) {
                if(Xamarin.Essentials.Preferences.Get("sort", 0)==0) {
                    StationList.Current.UpdateList();
                }
                if(StationDetails.Current?.isOpen ?? false)
                    StationDetails.Current?.UpdatePriceCells();
                MyMap.Current?.UpdateAllPins();
            }
            if(downloadingPrices==2) {
                downloadingPrices = 1;
                DownloadPrices(MyMap.Current.GetVisibleRegion().Center, Math.Max(MyMap.Current.GetVisibleRegion().LatitudeDegrees*2, MyMap.Current.GetVisibleRegion().LongitudeDegrees*2));
            } else
                downloadingPrices = 0;
        }

        public interface IDownloaderControls {
            Task<string> Post(string _url, string[] _keys, string[] _data);
        }

        public static async void UploadOfflineContent() {
            if(uploadingOfflineContent) return; else uploadingOfflineContent = true;
            bool banWarning = false;
            List<Site> stations = Database.GetStationsToUpload();
            if(stations.Count>0) {
                for(int si = 0; si < stations.Count; si++) {
                    int stationID = stations[si].id<=-1000000?0:Math.Abs(stations[si].id);//Need to handle special stations here. If station id is -1,000,000 then the webservice will treat this as a new station and will save it.
                    string result = await Get(Kore.url+"addstation.php?ver="+Kore.Ver+"&id="+stationID.ToString()+"&brand="+stations[si].brand.ToString()+"&name="+Kore.UrlEncode(stations[si].name)+"&phone="+Kore.UrlEncode(stations[si].phone)+"&street="+Kore.UrlEncode(stations[si].address)+"&suburb="+Kore.UrlEncode(stations[si].city)+"&state="+stations[si].state.ToString()+"&pcode="+stations[si].postcode.ToString()+"&lat="+((float)stations[si].lat).ToString(Kore.cultureInfo)+"&lng="+((float)stations[si].lng).ToString(Kore.cultureInfo)+"&flags="+stations[si].flags.ToString()+"&device="+Xamarin.Essentials.Preferences.Get("Device_Id", ""));
                    if(result!=null&&result.Length>0) {
                        if(result.StartsWith("saved:")) {
                            int newID = Kore.StringToInt(result.Substring(6));
                            Database.UpdateSiteWithNewId(stations[si], newID);
                        } else if(result.StartsWith("error:")||result.StartsWith("banned:")) {
                            if(result.StartsWith("banned:")) banWarning=true;
                            if(stationID==0) {
                                Database.DeleteSite(stations[si]);
                                StationList.Current.AllStations.Remove(stations[si]);
                                MyMap.Current.RemoveMapPin(stations[si].id);
                            } else {
                                Database.UpdateSiteWithNewId(stations[si], Math.Abs(stations[si].id));
                            }
                            if(StationDetails.Current.isOpen) StationDetails.Current.Close();
                            if(StationPopup.Current.isOpen) StationPopup.Current.Hide(false);
                            MyMap.Current?.DeselectCurrentPin(false);
                        }
                    }
                }
            }
            List<int> stationIDsWithPrices = Database.GetStationIDsWithPricesToUpload();
            foreach(int i in stationIDsWithPrices) {
                Site s = Database.GetSiteFromID(i);
                if(s!=null) {
                    List<Price> prices = Database.GetPricesToUpload(i);
                    if(prices.Count>0) {
                        int day = Time.GetDayFromTimeUTC(prices[0].time);
                        string call = Kore.url+"setprices.php?ver="+Kore.Ver+"&station="+prices[0].station.ToString()+"&lat="+s.lat.ToString(Kore.cultureInfo)+"&lng="+s.lng.ToString(Kore.cultureInfo)+"&day="+day.ToString()+"&time="+prices[0].time.ToString()+"&device="+Xamarin.Essentials.Preferences.Get("Device_Id", "")+"&prices=";
                        foreach(Price p in prices) {
                            call = call+p.fuel.ToString()+":"+p.price.ToString()+",";
                        }
                        string result = await Get(call);
                        if(result!=null) {
                            if(result.StartsWith("saved:")) {
                                Database.RemovePriceUpdateWhere(i);
                            } else if(result.StartsWith("banned:")) {
                                banWarning=true;
                                Database.ClearAllUpdateTags();
                                break;
                            }
                        }
                    }
                }
            }
            uploadingOfflineContent = false;
            if(banWarning) {
                MainPage.Current.AddPopup(new QuestionPopup("Uh oh!", "You've been banned from updating prices and stations.\nThis is usually due to adding too many incorrect stations and/or prices in the past.\n\nContact support@service.example if you'd like to discuss further.", "Ok"), -1);
            }
        }

        public static async void CheckCode(string code) {
            bool cancelled = false;
            LoadingPopup p = new LoadingPopup("Trying Code", "Please wait...", (bool cancel) => { cancelled=cancel; });
            MainPage.Current.AddPopup(p, -1);
            string deviceId = Xamarin.Essentials.Preferences.Get("Device_Id", "");
            string result = await Get(Kore.url+"checkcode.php?code="+code+"&ver="+Kore.Ver+"&device="+deviceId);
            if(result=="valid") {
                Xamarin.Essentials.Preferences.Set("purchased", Crypt.MyBase64Encode(deviceId));
                MainPage.Current?.RemoveAd();
                Toast.Show(MainPage.Current, "Code accepted.", 2000);
            } else {
                MainPage.Current.AddPopup(new QuestionPopup("Code not accepted", "Please check your code carefully and try again.", "Close"), -1);
            }
            p.Close();
        }
    }
}
