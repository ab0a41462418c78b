/*
 * Asks for a new price of one fuel at one station, in cents per litre with one decimal
 * (159.9), and stores it in tenths (1599) in the given Price. Save with an empty or non-numeric
 * entry is refused and the popup stays; Save otherwise tells the caller true, Cancel false.
 */
using System;
using System.Globalization;
using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.Views.Core;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views.Popups
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class UpdatePrice : ContentView
	{
		Price price;
		Action<bool> callback;
		string caption;

		public UpdatePrice(Price p, Action<bool> callback)
		{
			InitializeComponent();

			price = p;
			this.callback = callback;
			caption = "Enter the price of " + p.getFuel + " in cents per litre.";
			LblCaption.Text = caption;
			EntPrice.Text = p.price > 0 ? p.getPrice : "";
		}

		public void BtnClose_Clicked(object sender, EventArgs e) => Finish(false);

		void BtnSave_Clicked(object sender, EventArgs e)
		{
			if (!double.TryParse((EntPrice.Text ?? "").Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double cents))
			{
				LblCaption.Text = "Please enter a price, e.g. 159.9";
				LblCaption.TextColor = FuelColor.Red;
				return;
			}
			price.price = (int)Math.Round(cents * 10);
			Finish(true);
		}

		void EntPrice_TextChanged(object sender, TextChangedEventArgs e)
		{
			LblCaption.Text = caption;
			LblCaption.TextColor = FuelColor.Black;
		}

		void Finish(bool success)
		{
			EntPrice.Unfocus();
			callback?.Invoke(success);
			this.GetParentView<PopupView>()?.Close();
		}
	}
}
