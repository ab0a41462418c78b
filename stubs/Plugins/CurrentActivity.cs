// Stand-in for Plugin.CurrentActivity: remembers the activity MainActivity hands it.
namespace Plugin.CurrentActivity
{
	public static class CrossCurrentActivity
	{
		public static CurrentActivityImplementation Current { get; } = new CurrentActivityImplementation();
	}

	public class CurrentActivityImplementation
	{
		public object Activity { get; set; }
		public void Init(object activity, object bundle) => Activity = activity;
	}
}
