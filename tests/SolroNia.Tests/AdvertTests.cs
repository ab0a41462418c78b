// The advert banner and the ways to remove it: the store (which answers unpaid) and promo codes (which the service refuses).
using System.IO;
using Xunit;

namespace SolroNia.Tests
{
	public class AdvertTests
	{
		// a user past the welcome, with these preferences besides
		static Phone Open(Server server, string prefs = "")
		{
			// Writes the preferences file before the Phone starts, so the app's first load sees a
			// finished welcome plus the extra entries. prefs is raw XML placed inside the map
			// element.
			string data = Phone.NewFolder();
			Directory.CreateDirectory(Path.Combine(data, "shared_prefs"));
			File.WriteAllText(Path.Combine(data, "shared_prefs", "essentials.xml"), "<map><boolean name=\"shouldShowWelcome\" value=\"false\"/>" + prefs + "</map>");
			return new Phone(server, data);
		}

		/// <summary>
		/// Checks two things: the Remove Adverts bar still shows, and no purchased key was written
		/// to the preferences file.
		/// </summary>
		static void AssertNoPurchase(Phone phone)
		{
			Assert.Contains("label \"Remove Adverts\"", phone.Show());
			Assert.DoesNotContain("\"purchased\"", File.ReadAllText(Path.Combine(phone.Data, "shared_prefs", "essentials.xml")));
		}

		[Fact]
		public void BannerShowsUnderTheRemoveAdvertsBar()
		{
			using var server = new Server();
			using var phone = Open(server);
			string s = phone.Show();
			// Both labels are located in the screen text. The bar counts as above the banner only
			// if its label is found and comes first. The screen text is the failure message.
			Assert.True(s.IndexOf("label \"Remove Adverts\"") >= 0 && s.IndexOf("label \"Remove Adverts\"") < s.IndexOf("label \"Loading Advert\""), s);
		}

		[Fact]
		public void PurchaseKeptForAnotherDeviceDoesNotRemoveTheBanner()
		{
			using var server = new Server();
			// A purchased entry is already stored, yet the bar must still appear, so a stored
			// value alone does not remove adverts.
			using var phone = Open(server, "<string name=\"purchased\">QkNERUZHSElKS0w=</string>");
			Assert.Contains("label \"Remove Adverts\"", phone.Show());
		}

		[Fact]
		public void BuyingIsNotCompletedAndNoPurchaseIsFound()
		{
			using var server = new Server();
			using var phone = Open(server);
			phone.Do("tap Remove Adverts");
			Assert.Contains("Permanently remove all ads", phone.Show());
			phone.Do("tap Buy now");
			Assert.Contains("label \"Purchase cancelled.\"", phone.Show());
			AssertNoPurchase(phone);
			phone.Do("tap Remove Adverts");
			phone.Do("tap Check for existing purchase");
			Assert.Contains("label \"Purchase not found.\"", phone.Show());
			AssertNoPurchase(phone);
		}

		[Fact]
		public void PromoCodesAreCheckedByTheServiceWhichRefusesThem()
		{
			using var server = new Server();
			using var phone = Open(server);
			// A seven-digit code is refused on the device: the message appears and the service log
			// has no checkcode.php request.
			foreach (var c in new[] { "tap Remove Adverts", "tap Redeem promo code", "type #0 1234567", "tap OK" }) phone.Do(c);
			Assert.Contains("label \"Please enter a valid 8 digit code.\"", phone.Show());
			Assert.DoesNotContain("checkcode.php", server.Log);
			// The popup is closed and reopened before the eight-digit try, which does reach the
			// service and is refused.
			foreach (var c in new[] { "tap Close", "tap Remove Adverts", "tap Redeem promo code", "type #0 12345678", "tap OK" }) phone.Do(c);
			Assert.Contains("label \"Code not accepted\"", phone.Show());
			Assert.Contains("GET /app/checkcode.php code=12345678", server.Log);
			phone.Do("tap Close");
			AssertNoPurchase(phone);
		}
	}
}
