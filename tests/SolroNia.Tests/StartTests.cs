// The program starts on the device: the main screen, the welcome popup for a new user only, the back button.
using Xunit;

namespace SolroNia.Tests
{
	public class StartTests
	{
		/// <summary>
		/// The first start shows the tabs, the fuel selector and WelcomePopup. Next leads to the
		/// privacy page, and Accept leaves no popup. Reopening the same data folder shows no
		/// welcome, so the acceptance is kept in that folder.
		/// </summary>
		[Fact]
		public void NewUserSeesWelcomeOnceAndReturningUserDoesNot()
		{
			using var server = new Server();
			string data;
			using (var phone = new Phone(server))
			{
				data = phone.Data;
				string screen = phone.Show();
				foreach (string s in new[] { "Zoom in to show stations!", "Unleaded 91", "List", "Station", "Graphs", "Logbook", "popup WelcomePopup" })
					Assert.Contains(s, screen);
				phone.Do("tap Next");
				Assert.Contains("Privacy Policy", phone.Show());
				phone.Do("tap Accept");
				Assert.DoesNotContain("popup", phone.Show());
			}
			using (var again = new Phone(server, data))
			{
				string screen = again.Show();
				Assert.Contains("Zoom in to show stations!", screen);
				Assert.DoesNotContain("WelcomePopup", screen);
			}
		}

		[Fact]
		public void BackClosesTheTopmostPopup()
		{
			using var server = new Server();
			using var phone = new Phone(server);
			phone.Do("tap Next");
			phone.Do("tap Accept");
			phone.Do("tap icon_settings.png");
			Assert.Contains("popup MapSettings", phone.Show());
			phone.Do("back");
			string screen = phone.Show();
			Assert.DoesNotContain("popup", screen);
			Assert.Contains("Zoom in to show stations!", screen);
		}
	}
}
