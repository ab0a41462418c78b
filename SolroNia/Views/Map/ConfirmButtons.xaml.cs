using SolroNia.Models;
using SolroNia.Models.Core;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views.Map
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ConfirmButtons : ContentView
	{
		Location origLoc;

		public ConfirmButtons ()
		{
			InitializeComponent ();

			MainPage.Current.SizeChanged += Current_SizeChanged;
			Current_SizeChanged (MainPage.Current, null);
		}

		public void Current_SizeChanged (object sender, System.EventArgs e)
        {
			if (Device.RuntimePlatform == Device.iOS) {
				var zone = Display.GetSafeZone ();
				Margin = new Thickness (0, 0, 0, zone.Bottom);
				BtnLeft.Margin = new Thickness (15 + zone.Left, 10, 0, 10);
				BtnRight.Margin = new Thickness (0, 10, 15 + zone.Right, 10);
			}
		}

		void BtnSave_Clicked (object sender, System.EventArgs e)
		{
			if (origLoc == null) {
				MyMap.Current.SaveDragPin ();
			} else {

				var newLoc = MyMap.Current.GetDragPinLocation ();
				var dist = origLoc.DistanceTo (newLoc);

				if (dist == 0) {  // not dragged
					BtnCancel_Clicked (null, null);

				} else if (dist < 0.5) {  // not dragged too far
					MyMap.Current.SaveDragPin ();

				} else if (dist < 1) {
					MyMap.Current.SaveDragPin ();

				} else {  // dragged too far
					MainPage.Current.AddPopup (new Popups.QuestionPopup ("Unable to Save", "You're trying to move the station pin too far from its original location.", "Back"), -1);
				}
			}
		}

		void BtnCancel_Clicked (object sender, System.EventArgs e)
		{
			MyMap.Current.CancelDragPin (true);
		}

		public void SetOriginalLocation (Location l)
		{
			origLoc = l;
		}
	}
}
