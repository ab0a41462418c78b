/*
 * The application: the main page sits in a navigation page; MainPage.xaml hides its bar.
 */
using Xamarin.Forms;

namespace SolroNia
{
	public class App : Application
	{
		public App()
		{
			MainPage = new NavigationPage(new MainPage());
		}
	}
}
