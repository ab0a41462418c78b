/*
 * Supplies the map SDK's configuration by opening the bundled agconnect-services.json asset. The
 * SDK's LazyInputStream base class calls Get to read it.
 */
using System;
using System.IO;
using Android.Content;    // Used to access the Android application environment and operations.
using Android.Util;
using Com.Huawei.Agconnect.Config;

namespace SolroNia.Droid
{
	// Inherit the LazyInputStream class.
	public class HmsLazyInputStream : LazyInputStream
	{
        public HmsLazyInputStream(Context context) : base(context)
        {
        }
        public override Stream Get(Context context)
        {
            try
            {
				return context.Assets.Open("agconnect-services.json");
            }
            catch (Exception e)
            {
                Log.Error("Hms", "Failed to get input stream" + e.Message);
                // Any error while opening the asset is logged with its message, and null is
                // returned instead of letting the exception through.
                return null;
            }
        }
    }
}
