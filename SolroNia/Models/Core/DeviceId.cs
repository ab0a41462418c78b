/*
 * Gives a device identifier taken from the platform's IDeviceId implementation, which is resolved
 * once through DependencyService.
 */
using Xamarin.Forms;

namespace SolroNia.Models.Core
{
	public static class DeviceId
	{
		public interface IDeviceId
		{
			string GetCode();
		}
		static readonly IDeviceId iDeviceId = DependencyService.Get<IDeviceId>();

		public static string Code
		{
			get { return iDeviceId.GetCode(); }
		}
	}
}
