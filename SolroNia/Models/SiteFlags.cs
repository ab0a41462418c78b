/*
 * Three parallel arrays describe site features by index: image[i], mask[i] and description[i]
 * belong together. Each mask is a distinct power of two, so each feature is a single bit.
 */
namespace SolroNia.Models
{
    public class SiteFlags
    {
        public static string[] image = { "flag_24hour", "flag_atm", "flag_toilet", "flag_shower", "flag_hflow", "flag_gas", "flag_carwash",
                        "flag_rigid", "flag_tstop", "flag_discounts" };

        public static int[] mask = { 1, 4, 8, 2, 16, 64, 256, 32, 128, 512 };

        public static string[] description = { "Open 24 Hour", "Has ATM", "Has Toilets", "Has Showers", "Has High Flow Diesel", "Gas Bottles Available", "Has Car Wash",
            "Has Rigid Access", "Has Truck Stop", "Has Discounts Available" };
    }
}
