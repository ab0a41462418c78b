/*
 * Shows a titled popup with a caption and up to three buttons, then reports the pressed button's
 * zero-based index (0, 1 or 2) to an optional callback and closes the enclosing PopupView.
 * RequestCancel closes it without a callback.
 */
using System;
using SolroNia.Models.Core;
using SolroNia.Views.Core;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views.Popups
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class QuestionPopup : ContentView
	{
		/// <summary>
		/// May be null, in which case a button press only closes the popup.
		/// </summary>
		Action<int> callback;

        public QuestionPopup(string title, string caption, string buttonOne, string buttonTwo = null, string buttonThree = null, Action<int> callback = null)
		{
			InitializeComponent();

			this.callback = callback;
			LblTitle.Text = title;
			LblCaption.Text = caption;

			//buttons
			BtnOne.Text = buttonOne.ToTitleCase();
			// With no second label, the first button spans both columns and the divider is hidden.
			if (string.IsNullOrWhiteSpace(buttonTwo))
			{
				Grid.SetColumnSpan(BtnGridOne, 2);
				BtnGridTwo.IsVisible = false;
				boxDivider.IsVisible = false;
			}
			else
			{
				BtnTwo.Text = buttonTwo.ToTitleCase();
			}

            // The third button is shown only when a label is given for it.
            if (!string.IsNullOrWhiteSpace(buttonThree))
            {
                BoxBtnThree.IsVisible = true;
                BtnGridThree.IsVisible = true;
                BtnThree.Text = buttonThree.ToTitleCase();
            }
        }

        public void RequestCancel()
        {
            ViewFunctions.GetParentView<PopupView>(this)?.Close();
        }

		void BtnOne_Clicked(object sender, System.EventArgs e)
        {
			//notify the caller of the results
			callback?.Invoke(0);

			//close now
			ViewFunctions.GetParentView<PopupView>(this)?.Close();
		}

		void BtnTwo_Clicked(object sender, System.EventArgs e)
		{
			//notify the caller of the results
			callback?.Invoke(1);

            //close now
            ViewFunctions.GetParentView<PopupView>(this)?.Close();
		}

        void BtnThree_Clicked(object sender, System.EventArgs e)
        {
            //notify the caller of the results
            callback?.Invoke(2);

            //close now
            ViewFunctions.GetParentView<PopupView>(this)?.Close();
        }

		//dynamic getHeight needed since this is a variable width popup
		void LblCaption_SizeChanged(object sender, System.EventArgs e)
		{
			// Row 1 is sized to the caption plus 25, so a caption 60 high gives an 85-high row.
			GrdMain.RowDefinitions[1].Height = (sender as Label).Height + 25;
		}
	}
}
