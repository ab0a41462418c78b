#pragma warning disable 1591

namespace SolroNia.Droid {
	
	
	public partial class Resource {

		
		/// <summary>Resource drawable declarations.</summary>
		public partial class Drawable
		{

			// aapt resource value: 0x7F020000
			public const int pin = 2130837504;

			// aapt resource value: 0x7F020001
			public const int pin_apex0 = 2130837505;

			// aapt resource value: 0x7F020002
			public const int pin_apex1 = 2130837506;

			// aapt resource value: 0x7F020003
			public const int pin_bluegum0 = 2130837507;

			// aapt resource value: 0x7F020004
			public const int pin_bluegum1 = 2130837508;

			// aapt resource value: 0x7F020005
			public const int pin_coastal0 = 2130837509;

			// aapt resource value: 0x7F020006
			public const int pin_coastal1 = 2130837510;

			// aapt resource value: 0x7F020007
			public const int pin_dingo0 = 2130837511;

			// aapt resource value: 0x7F020008
			public const int pin_dingo1 = 2130837512;

			// aapt resource value: 0x7F020009
			public const int pin_eureka0 = 2130837513;

			// aapt resource value: 0x7F02000A
			public const int pin_eureka1 = 2130837514;

			// aapt resource value: 0x7F02000B
			public const int pin_federal0 = 2130837515;

			// aapt resource value: 0x7F02000C
			public const int pin_federal1 = 2130837516;

			// aapt resource value: 0x7F02000D
			public const int pin_other0 = 2130837517;

			// aapt resource value: 0x7F02000E
			public const int pin_other1 = 2130837518;

			// aapt resource value: 0x7F02000F
			public const int pin_outback0 = 2130837519;

			// aapt resource value: 0x7F020010
			public const int pin_outback1 = 2130837520;

			// aapt resource value: 0x7F020011
			public const int pin_wattle0 = 2130837521;

			// aapt resource value: 0x7F020012
			public const int pin_wattle1 = 2130837522;

			static Drawable()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			private Drawable()
			{
			}
		}
		
		/// <summary>Resource raw declarations.</summary>
		public partial class Raw
		{

			// aapt resource value: 0x7F050000
			public const int cars = 2131034112;

			// aapt resource value: 0x7F050001
			public const int cities = 2131034113;

			// aapt resource value: 0x7F050002
			public const int fuels3 = 2131034114;

			// aapt resource value: 0x7F050003
			public const int siteprices2 = 2131034115;

			// aapt resource value: 0x7F050004
			public const int sites3 = 2131034116;

			static Raw()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			private Raw()
			{
			}
		}
		
		/// <summary>Resource style declarations.</summary>
		public partial class Style
		{

			// aapt resource value: 0x7F0A0000
			public const int MainTheme = 2131361792;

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
