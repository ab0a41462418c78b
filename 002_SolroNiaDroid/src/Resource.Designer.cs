#pragma warning disable 1591

namespace SolroNia.Droid {
	
	
	public partial class Resource {

		
		/// <summary>Resource style declarations.</summary>
		public partial class Style
		{

			static Style()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			private Style()
			{
			}
		}
	}
}
#pragma warning restore 1591
