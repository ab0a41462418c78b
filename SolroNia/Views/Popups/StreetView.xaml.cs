/*
 * Shows a station's street view: the payload streetviewcheck.php returned after "<success>" is
 * the address of the street view page.
 */
using System;
using SolroNia.Models.Core;
using SolroNia.Views.Core;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views.Popups
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class StreetView : ContentView
	{
		public StreetView(string payload)
		{
			InitializeComponent();

			WebStreetView.Source = payload.Trim();
		}

		void BtnClose_Clicked(object sender, EventArgs e) => Close();

		public void Close()
		{
			this.GetParentView<PopupView>()?.Close();
		}
	}
}
