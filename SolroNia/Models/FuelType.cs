using System;
using System.Collections.Generic;
using SQLite;
using Xamarin.Forms;

namespace SolroNia.Models {

    public class FuelType {
        public static int selected = 0;
        public static int maxID = 0;
        static FuelType[] list = null;
        public static List<FuelType> listInOrder = new List<FuelType>();

        [PrimaryKey]public int id { get; set; }
        public string name { get; set; }
        public string shortname { get; set; }
        public string color { get; set; }

        public static void InitList() {
            list = new FuelType[20];
            List<FuelType> fuelTypes = Database.GetFuelTypes();
            if(fuelTypes.Count==0) return;//If database wasn't initialised with prices just return. We'll try and init the list again on the next run.
            foreach(FuelType fuelType in fuelTypes) {
                list[fuelType.id] = fuelType;
                maxID = Math.Max(fuelType.id, maxID);
            }
            fuelTypes.Insert(4, fuelTypes[9]); //Inserting special fuelType. We'll only show this on the details view.
            fuelTypes.Insert(6, fuelTypes[9]); //Inserting special fuelType. We'll only show this on the details view. (twice)
            for(int i = 0; i < fuelTypes.Count-2; i++) //Just removing the last two. (only needed because we inserted some "specialTypes" above) so they will show in the correct order.
                listInOrder.Add(fuelTypes[i]);
            selected = Xamarin.Essentials.Preferences.Get("fuelType", 1);
            Views.SearchBar.Current?.SetFuelTypeLabel(Get(selected).name);
        }

        public static FuelType Get(int id) {
            if(id>maxID) return list[0];
            return list[id];
        }

        public static int GetPositionInOrderedList(int id) {
            for(int i = 0; i < listInOrder.Count; i++) if(listInOrder[i].id==id) return i;
            return 0;
        }

        public static FuelType GetTypeFromName(string name) {
            foreach(FuelType fuelType in list)
                if(fuelType!=null&&(name.ToLower()==fuelType.name.ToLower()||name.ToLower()==fuelType.shortname.ToLower()))
                    return fuelType;
            return list[0];
        }

        public static List<string> GetOrderedListAsStrings() {
            List<string> typeNames = new List<string>();
            foreach(FuelType fuelType in listInOrder)
                if(fuelType!=null)
                    typeNames.Add(fuelType.name);
            return typeNames;
        }

        public Color getFuelTypeColor => Color.FromHex(color);
    }
}
