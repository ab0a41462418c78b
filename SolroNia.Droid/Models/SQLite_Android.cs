/*
 * Hands out SQLite connections for database files in the app's personal folder, first copying a
 * bundled raw resource into place when the file is missing. Installing a numbered file also
 * removes its older versions. Connections store DateTime values as ticks.
 */
using static SolroNia.Models.Database;
using SQLite;
using System;
using System.IO;
using System.Threading.Tasks;

[assembly: Xamarin.Forms.Dependency(typeof(SolroNia.Droid.Models.SQLite_Android))]

namespace SolroNia.Droid.Models
{
    public class SQLite_Android : ISQLite
    {
        public SQLite_Android() { }

        public async Task<SQLiteConnection> GetConnection(string file)
        {
            // This completes at once; the method does all its work synchronously before returning
            // the connection.
            await Task.Delay(0);
            var dbPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), file);
            // Copying happens only when the file is absent, so an existing file is never refreshed
            // from the resource. A name not matched below leaves a new empty file.
            if (!System.IO.File.Exists(dbPath))
            {
                var s = new System.IO.FileStream(dbPath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                if (file == "cities.db")
                    ReadWriteStream(Android.App.Application.Context.Resources.OpenRawResource(Resource.Raw.cities), s);
                if (file == "cars.db")
                    ReadWriteStream(Android.App.Application.Context.Resources.OpenRawResource(Resource.Raw.cars), s);
                if (file == "fuels3.db")
                {
                    ReadWriteStream(Android.App.Application.Context.Resources.OpenRawResource(Resource.Raw.fuels3), s);
                    // Installing fuels3.db removes fuels.db and fuels2.db. The sites3 and
                    // siteprices2 branches follow the same pattern for their older names.
                    TryDelete("fuels.db");
                    TryDelete("fuels2.db");
                }
                if (file == "sites3.db")
                {
                    ReadWriteStream(Android.App.Application.Context.Resources.OpenRawResource(Resource.Raw.sites3), s);
                    TryDelete("sites.db");
                    TryDelete("sites2.db");
                }
                if (file == "siteprices2.db")
                {
                    ReadWriteStream(Android.App.Application.Context.Resources.OpenRawResource(Resource.Raw.siteprices2), s);
                    TryDelete("siteprices.db");
                }
            }
            return new SQLite.SQLiteConnection(dbPath, storeDateTimeAsTicks: true);
        }

        private void TryDelete(string file)
        {
            // Errors are swallowed, so a failed cleanup never stops the new database from opening.
            try
            {
                var dbPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), file);
                if (System.IO.File.Exists(dbPath))
                    System.IO.File.Delete(dbPath);
            }
            catch (System.Exception e)
            {
            }
        }

        /// <summary>
        /// Copies in 256-byte chunks until Read returns 0, then closes both streams. This leaves
        /// the created file complete and released before SQLite opens it.
        /// </summary>
        void ReadWriteStream(Stream readStream, Stream writeStream)
        {
            int Length = 256;
            Byte[] buffer = new Byte[Length];
            int bytesRead = readStream.Read(buffer, 0, Length);
            while (bytesRead > 0)
            {
                writeStream.Write(buffer, 0, bytesRead);
                bytesRead = readStream.Read(buffer, 0, Length);
            }
            readStream.Close();
            writeStream.Close();
        }
    }
}
