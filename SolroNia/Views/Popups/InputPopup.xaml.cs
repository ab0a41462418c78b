/*
 * Asks for one line of text. The callback gets 0 and the text for Cancel, 1 and the text for OK,
 * and the popup then closes. DisableSecond greys out Cancel, as ListPopup's does its Close, so
 * neither the button nor the back key can dismiss the popup.
 */
using System;
using SolroNia.Models.Core;
using SolroNia.Views.Core;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views.Popups
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class InputPopup : ContentView
	{
		Action<int, string> callback;

		/// <param name="okText">The OK button's text; null keeps "OK".</param>
		public InputPopup(string title, string caption, string text, string placeholder, bool numeric, int maxLength, string okText, Action<int, string> callback)
		{
			InitializeComponent();

			this.callback = callback;
			LblTitle.Text = title;
			LblCaption.Text = caption;
			EntText.Text = text;
			EntText.Placeholder = placeholder;
			EntText.Keyboard = numeric ? Keyboard.Numeric : Keyboard.Default;
			EntText.MaxLength = maxLength;
			LblOk.Text = okText ?? LblOk.Text;
		}

		public void DisableSecond()
		{
			LblCancel.TextColor = FuelColor.Grey;
			BtnCancel.IsEnabled = false;
			BtnCancel.InputTransparent = true;
		}

		public void RequestCancel()
		{
			if (BtnCancel.IsEnabled)
				BtnCancel_Clicked(null, null);
		}

		void BtnCancel_Clicked(object sender, EventArgs e) => Finish(0);

		void BtnOk_Clicked(object sender, EventArgs e) => Finish(1);

		void Finish(int button)
		{
			EntText.Unfocus();
			callback?.Invoke(button, EntText.Text ?? "");
			this.GetParentView<PopupView>()?.Close();
		}
	}
}
