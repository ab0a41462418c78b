/*
 * Named font sizes, from Smallest (9) up to Huge (17), used to keep text sizes consistent.
 */
namespace SolroNia.Models.Core
{
	public static class FuelFont
	{
		public static double Huge { get; } = 17;
		public static double Larger { get; } = 15.5;
		public static double Large { get; } = 14.5;
		public static double Normal { get; } = 13.5;
		public static double Small { get; } = 12.5;
		public static double Tiny { get; } = 11;
		public static double Smallest { get; } = 9;
	}
}
