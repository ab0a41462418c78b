/*
 * A fixed palette of application colours, exposed as static properties that are created once when
 * the class is first used.
 */
using Xamarin.Forms;

namespace SolroNia.Models.Core
{
	public static class FuelColor
	{
		public static Color Black { get; } = Color.FromRgb(48, 48, 48);
		public static Color Blue { get; } = Color.FromRgb(26, 133, 255);
		public static Color DarkBlue { get; } = Color.FromRgb(0, 95, 204);
		public static Color Green { get; } = Color.FromRgb(75, 165, 63);
		public static Color Red { get; } = Color.FromRgb(255, 0, 0);
		public static Color Orange { get; } = Color.FromRgb(255, 90, 0);
		public static Color Grey { get; } = Color.FromRgb(219, 218, 222);
		public static Color DarkGrey { get; } = Color.FromRgb(154, 155, 158);
		public static Color LightGrey { get; } = Color.FromRgb(239, 240, 244);
		/// <summary>
		/// Black at about 73% opacity. This constructor takes components from 0 to 1, unlike
		/// FromRgb, which takes integers from 0 to 255.
		/// </summary>
		public static Color BackFaded { get; } = new Color(0, 0, 0, 0.7333333333333333);
	}
}
