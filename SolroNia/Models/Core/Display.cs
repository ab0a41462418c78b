/*
 * Wraps the platform's IDisplay implementation to expose the animation setting and the screen's
 * safe-zone insets. It also provides thickness values that equal one physical pixel. GetSafeZone
 * caches the last result so HasSafeZoneChanged can compare against it.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SolroNia.Models.Core
{
	public static class Display
	{
		public interface IDisplay
		{
			bool UseAnimations();
			Thickness GetSafeZone(bool actual);
		}

		public interface ISafeZone
		{
			void OnSafeZoneChanged(Thickness safeZone);
		}

		static readonly IDisplay iDisplay = DependencyService.Get<IDisplay>();
		/// <summary>
		/// Read once when the class is first used, so later changes to the platform setting are not
		/// seen.
		/// </summary>
		public static readonly bool UseAnimations = iDisplay.UseAnimations();
		static Thickness oldSafeZone;

		public static Thickness GetSafeZone(bool actual = false)
		{
			oldSafeZone = iDisplay.GetSafeZone(actual);
			return oldSafeZone;
		}

		/// <summary>
		/// Compares a fresh non-actual reading with the value cached by the most recent GetSafeZone
		/// call. Before any such call, the cache is an all-zero Thickness.
		/// </summary>
		public static bool HasSafeZoneChanged()
		{
			Thickness newSafeZone = iDisplay.GetSafeZone(false);
			if (newSafeZone.Top != oldSafeZone.Top || newSafeZone.Bottom != oldSafeZone.Bottom || newSafeZone.Left != oldSafeZone.Left || newSafeZone.Right != oldSafeZone.Right) return true;

			return false;
		}

		/// <summary>
		/// One physical pixel in device-independent units; for example, density 3 gives 0.333.
		/// </summary>
		public static double OnePx { get; } = 1.0 / DeviceDisplay.MainDisplayInfo.Density;
		public static Thickness OnePxTopBottomMargin { get; } = new Thickness(0, OnePx);
		public static Thickness OnePxTopMargin { get; } = new Thickness(0, OnePx, 0, 0);
		public static Thickness OnePxBottomMargin { get; } = new Thickness(0, 0, 0, OnePx);

	}
}
