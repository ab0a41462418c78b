/*
 * Numeric helpers used by layout and animation code. They cover culture-neutral number text, bit
 * counting and testing, linear interpolation with optional easing, clamping, and a floor of log2.
 */
using System;
using Xamarin.Forms;

namespace SolroNia.Models.Core
{
	public static class MathEx
	{
		/// <summary>
		/// Changes a comma decimal separator to a dot, so the text reads the same whatever the
		/// current culture.
		/// </summary>
		public static string ToSafeString(this double value) => value.ToString().Replace(",", ".");

		public static string ToSafeString(this double value, string format) => value.ToString(format).Replace(",", ".");

		public static int CountBits(int number)
		{
			// Counts bits in parallel. This step sums each pair of bits, the next sums each group
			// of four, and the multiply adds the four byte counts into the top byte. Example:
			// 0b1011 gives 3.
			number -= ((number >> 1) & 0x55555555);
			number = (number & 0x33333333) + ((number >> 2) & 0x33333333);
			return (((number + (number >> 4)) & 0x0F0F0F0F) * 0x01010101) >> 24;
		}

		/// <summary>
		/// Bit numbering starts at 0 for the lowest bit.
		/// </summary>
		public static bool HasBit(this int value, int bit)
		{
			return (value & (1 << bit)) != 0;
		}

		public static double Lerp(this double a, double b, double x)
		{
			// x = 0 gives a and x = 1 gives b. x is not clamped, so values outside 0..1
			// extrapolate.
			return a * (1 - x) + b * x;
		}

		public static double Lerp(double a, double b, double x, Easing easing)
		{
			// Scale x with easing function
			double xx = easing.Ease(x);
			return a * (1 - xx) + b * xx;
		}

		public static Thickness Lerp(Thickness a, Thickness b, double x)
		{
			double xx = 1 - x;
			return new Thickness(a.Left * xx + b.Left * x, a.Top * xx + b.Top * x, a.Right * xx + b.Right * x, a.Bottom * xx + b.Bottom * x);
		}

		public static int Clamp(int x, int min, int max)
		{
			return Math.Min(max, Math.Max(min, x));
		}

		public static float Clamp(float x, float min, float max)
		{
			return Math.Min(max, Math.Max(min, x));
		}

		public static double Clamp(double x, double min, double max)
		{
			return Math.Min(max, Math.Max(min, x));
		}

		/// <summary>
		/// Returns the position of the highest set bit for positive x. For example, 1 gives 0, 8
		/// gives 3 and 9 gives 3. Zero also returns 0.
		/// </summary>
		public static int NumberToPow2(int x)
		{
			for (int i = 0; i < 31; i++)
			{
				x = x >> 1;
				if (x == 0) return i;
			}

			return 31;
		}

	}
}
