// Stand-in for MarcTron.Admob: the banner view is a plain view that loads and shows no advert.
using Xamarin.Forms;

namespace MarcTron.Plugin.Controls
{
	public class MTAdView : View
	{
		public static readonly BindableProperty AdsIdProperty = BindableProperty.Create(nameof(AdsId), typeof(string), typeof(MTAdView), "");

		public string AdsId { get => (string)GetValue(AdsIdProperty); set => SetValue(AdsIdProperty, value); }
	}
}

namespace Plugin.MtAdmob
{
	// the ad service itself; nothing in the app calls it
	public static class CrossMTAdmob { }
}
