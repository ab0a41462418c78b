/*
 * The map's settings: the layer ("mapLayer": 0 normal, 1 satellite, read by the map renderer)
 * and whether stations offer street view ("showStreetView", read by StreetViewButton). Each
 * choice is saved and applied at once.
 */
using System;
using SolroNia.Models.Core;
using SolroNia.Views.Core;
using SolroNia.Views.Map;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views.Popups
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MapSettings : ContentView
	{
		public MapSettings()
		{
			InitializeComponent();

			ShowLayer(Preferences.Get("mapLayer", 0));
			SwtStreetView.IsToggled = Preferences.Get("showStreetView", true);
		}

		void ShowLayer(int layer)
		{
			LblNormal.IsVisible = layer == 0;
			LblSatellite.IsVisible = layer == 1;
		}

		void SetLayer(int layer)
		{
			Preferences.Set("mapLayer", layer);
			MyMap.Current?.SetLayerStyle(layer);
			ShowLayer(layer);
		}

		void BtnNormal_Clicked(object sender, EventArgs e) => SetLayer(0);

		void BtnSatellite_Clicked(object sender, EventArgs e) => SetLayer(1);

		void BtnStreetView_Clicked(object sender, EventArgs e)
		{
			SwtStreetView.IsToggled = !SwtStreetView.IsToggled;
			Preferences.Set("showStreetView", SwtStreetView.IsToggled);
			StreetViewButton.Current?.ShowStreetView(SwtStreetView.IsToggled);
		}

		void BtnClose_Clicked(object sender, EventArgs e) => Close();

		public void Close()
		{
			this.GetParentView<PopupView>()?.Close();
		}
	}
}
