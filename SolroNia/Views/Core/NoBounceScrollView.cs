/*
 * A ScrollView subclass that adds no behaviour of its own.
 */
using SolroNia.Models.Core;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views.Core
{
	public class NoBounceScrollView : ScrollView
	{
		public NoBounceScrollView()
		{

		}
	}
}
