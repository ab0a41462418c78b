/*
 * Loads the fuel brands from the database into a fixed 20-slot array indexed by brand id, where
 * brand 100 sits in slot 0 as the fallback entry. Lookups by id or by name return slot 0 when
 * nothing matches, so InitList must run before any lookup.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace SolroNia.Models {

    //instead of keeping a list of brand names we only keep the list index as an int in each site object. (Saving a few bytes of memory).
    public class FuelBrand {
        public static int maxID = 0;
        static FuelBrand[] list = null;

        [PrimaryKey]public int id { get; set; }
        public string name { get; set; }

        public object pin0 = null, pin1 = null;

        public static void InitList() {
            // Every id other than 100 must be below 20; slot 0 holds brand 100, which is kept out
            // of maxID.
            list = new FuelBrand[20];
            List<FuelBrand> fuelBrands = Database.GetFuelBrands();
            foreach(FuelBrand brand in fuelBrands)
                if(brand.id==100)
                    list[0] = brand;
                else {
                    list[brand.id] = brand;
                    maxID = Math.Max(brand.id, maxID);
                }
        }

        public static FuelBrand Get(int id) {
            // With maxID 12, Get(50) returns the brand-100 entry, while an unloaded id below 12
            // returns null.
            if(id>maxID) return list[0];
            return list[id];
        }

        public static FuelBrand GetBrandFromName(string name) {
            // The name match ignores case and skips empty slots.
            foreach(FuelBrand fuelBrand in list)
                if(fuelBrand!=null&&fuelBrand.name.ToLower()==name.ToLower())
                    return fuelBrand;
            return list[0];
        }

        public static List<string> GetListAsString() {
            List<string> brandNames = new List<string>();
            foreach(FuelBrand fuelBrand in list)
                if(fuelBrand!=null)
                    brandNames.Add(fuelBrand.name);
            return brandNames;
        }

        public static List<FuelBrand> GetBrandsAsList() {
            List<FuelBrand> brands = new List<FuelBrand>();
            foreach(FuelBrand fuelBrand in list)
                if(fuelBrand!=null)
                    brands.Add(fuelBrand);
            return brands;
        }

    }
}
