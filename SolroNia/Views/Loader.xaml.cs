/*
 * The start-up cover. It opens the databases and fills the lists once, in the order the models
 * need them, then hands over to MainPage.Loaded, which removes it, and starts the downloads.
 */
using System.Threading.Tasks;
using SolroNia.Models;
using SolroNia.Models.Core;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Loader : ContentView
	{
		public Loader()
		{
			InitializeComponent();
			Task.Run(LoadAsync);
		}

		async Task LoadAsync()
		{
			// Cities first (Site.state looks its State up), fuels and both lists before any site
			// or map pin, then the sites and their prices.
			await Database.LoadCitiesDB();
			await Database.LoadFuelDB();
			FuelBrand.InitList();
			FuelType.InitList();
			await Database.LoadSiteDB();
			await Database.LoadPricesDB();
			await Database.LoadCarDB();
			StationList.Current.AllStations = Database.GetAllSites();
			Preferences.Set("Device_Id", DeviceId.Code);

			MyCar car = Database.GetCarFromID(Preferences.Get("myCarID", 0)) ?? Database.GetFirstCar();
			if (car != null)
				Logbook.Current.LoadCar(car, false);

			await TaskEx.WaitForMainThread(MainPage.Current.Loaded);
			Downloader.GetNewStations();
			Downloader.UploadOfflineContent();
			MainPage.Current.LoadStartupUri();
		}
	}
}
