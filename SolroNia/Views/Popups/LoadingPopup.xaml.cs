/*
 * Shows a title, a caption and a spinner while the caller works. With an onCancel action it also
 * offers Cancel, which tells the caller true and closes. The caller closes it when done; Close
 * may be called more than once, and also before AddPopup has placed the popup, in which case it
 * closes as soon as it is placed.
 */
using System;
using SolroNia.Models.Core;
using SolroNia.Views.Core;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views.Popups
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LoadingPopup : ContentView
	{
		Action<bool> onCancel;
		bool closed;

		public LoadingPopup(string title, string caption, Action<bool> onCancel)
		{
			InitializeComponent();

			this.onCancel = onCancel;
			LblTitle.Text = title;
			LblCaption.Text = caption;
			GrdCancel.IsVisible = onCancel != null;
		}

		public void Close()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				if (closed)
					return;
				closed = true;
				this.GetParentView<PopupView>()?.Close();
			});
		}

		public void RequestCancel()
		{
			if (onCancel != null)
				BtnCancel_Clicked(null, null);
		}

		void BtnCancel_Clicked(object sender, EventArgs e)
		{
			onCancel?.Invoke(true);
			Close();
		}

		protected override void OnParentSet()
		{
			base.OnParentSet();
			// Closed before AddPopup placed it: close now that a PopupView holds it.
			if (closed)
				this.GetParentView<PopupView>()?.Close();
		}
	}
}
