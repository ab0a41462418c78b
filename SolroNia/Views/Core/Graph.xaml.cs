/*
 * Code-behind that only loads the view's compiled XAML layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views.Core
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Graph : ContentView
	{
		public Graph()
		{
			InitializeComponent();
		}
	}
}
