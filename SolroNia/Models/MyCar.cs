/*
 * Stores a saved car as a SQLite-net row keyed by an auto-incremented id, but its auto-properties
 * never raise the change event it declares.
 */
using System.ComponentModel;
using SQLite;

namespace SolroNia.Models
{
    public class MyCar : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName)
        {
            try
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            catch { }
        }

        /// <summary>
        /// SQLite-net needs this parameterless constructor to build objects from table rows.
        /// </summary>
        public MyCar() { }

        // Constructor
        public MyCar(string name)
        {
            this.name = name;
        }

        // properties for car data values
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public string name { get; set; }
    }
}
