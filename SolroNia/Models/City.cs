/*
 * Holds one stored city row with a name, icon, whole-number coordinates and a region index.
 * FullName adds the name of the State.Get entry only when a region is set.
 */

namespace SolroNia.Models
{
    public class City
    {
        public City()
        { 
        }

        public City(string _name, string _icon)
        {
            this.name = _name;
            this.icon = _icon;
        }

        [SQLite.PrimaryKey]
        public int id { get; set; }

        public string name { get; set; }

        public int state { get; set; }

        public int lat { get; set; }

        public int lng { get; set; }

        public string icon { get; set; }

        public string FullName
        {
            // The region index is one-based and 0 means none, so state 3 reads entry 2.
            get => state == 0 ? name : name + ", " + State.Get(state - 1).name;
        }

    }
}
