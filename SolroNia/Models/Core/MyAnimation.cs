/*
 * Runs animations through Xamarin.Forms when the display allows them. Otherwise it skips straight
 * to the final value, so callers still get their end callback and finished action.
 */
using System;
using Xamarin.Forms;
using System.Threading.Tasks;

namespace SolroNia.Models.Core
{
	public static class MyAnimation
	{
		public static uint FrameRate { get; } = 16;

		public static void Animate(IAnimatable owner, string name, Action<double> callback, uint length = 250, Action finished = null)
		{
			Animate(owner, name, callback, 0, 1, length, null, finished, null);
		}

		/// <summary>
		/// With animations on, the finished handler always pushes the end value again on the main
		/// thread before calling finished. With animations off, the end value is delivered once
		/// after 30 ms. If repeat is given, the end value is instead delivered every length ms
		/// until repeat returns false.
		/// </summary>
		public static void Animate(this IAnimatable owner, string name, Action<double> callback, double start = 0, double end = 1, uint length = 250, Easing easing = null, Action finished = null, Func<bool> repeat = null)
		{
			if (Display.UseAnimations)
				new Animation(callback, start, end).Commit(owner, name, FrameRate, length, easing, (v, c) => Device.BeginInvokeOnMainThread(delegate { callback.Invoke(end); finished?.Invoke(); }), repeat);
			else
			{
				if (repeat == null) TaskEx.DelayRun(30, delegate
				{
					callback.Invoke(end);
					finished?.Invoke();
				});
				else
				{
					// Captured by both delegates. It is updated on the main thread and read by the
					// background loop to stop repeating.
					bool repeating = true;
					Task.Run(async delegate
					{
						while (repeating)
						{
							await Task.Delay((int)length);
							await TaskEx.WaitForMainThread(delegate
							{
								callback.Invoke(end);
								finished?.Invoke();
								repeating = repeat.Invoke();
							});
						}
					});
				}
			}
		}

		/// <summary>
		/// Maps x within [min, max] to 0..1; for example, x = 0.75 with range 0.5..1 gives 0.5.
		/// Outside the range the callback is not called, which lets several phases share one
		/// animation.
		/// </summary>
		public static void ClipTime(double x, double min, double max, Action<double> callback)
		{
			if (x >= min && x <= max)
				callback.Invoke((x - min) / (max - min));
		}
	}
}
