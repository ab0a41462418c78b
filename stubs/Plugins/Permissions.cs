// Stand-in for Plugin.Permissions: the phone answers a permission request with PermissionsImplementation.DeviceAnswer (Granted unless the device sets it).
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
	public enum Permission { Unknown, Location }

	public enum PermissionStatus { Denied, Granted, Unknown }
}

namespace Plugin.Permissions
{
	public static class CrossPermissions
	{
		public static PermissionsImplementation Current => PermissionsImplementation.Current;
	}

	public class PermissionsImplementation
	{
		public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

		// what the user taps when the phone asks
		public static PermissionStatus DeviceAnswer { get; set; } = PermissionStatus.Granted;

		readonly HashSet<Permission> asked = new HashSet<Permission>();

		// as on Android: a permission not yet asked for is not held
		public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
		{
			lock (asked)
				return Task.FromResult(asked.Contains(permission) ? DeviceAnswer : PermissionStatus.Denied);
		}

		public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
		{
			lock (asked)
				asked.UnionWith(permissions);
			return Task.FromResult(permissions.Distinct().ToDictionary(p => p, p => DeviceAnswer));
		}

		// the activity's callback; requests are answered at once, so there is nothing pending to complete
		public void OnRequestPermissionsResult(int requestCode, string[] permissions, System.Array grantResults) { }
	}
}
