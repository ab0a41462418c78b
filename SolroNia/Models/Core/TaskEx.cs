/*
 * Main-thread helpers. DelayRun fires an action after a delay and does not wait for it.
 * WaitForMainThread posts an action and then checks every 25 ms, completing only after the action
 * has run.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SolroNia.Models.Core
{
	public static class TaskEx
	{
		public static void DelayRun(int milliDelay, Action action)
		{
			Task.Run(async delegate
			{
				await Task.Delay(milliDelay);
				Device.BeginInvokeOnMainThread(action);
			});
		}

		public static async Task WaitForMainThread(Action action)
		{
			bool ready = false;
			Device.BeginInvokeOnMainThread(delegate
			{
				action?.Invoke();
				ready = true;
			});
			while (!ready) await Task.Delay(25);
		}
	}
}
