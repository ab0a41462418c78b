/*
 * Works on files in the app's private files directory on Android, where GetFileStreamPath turns a
 * bare name into a full path. It checks whether a file exists, reads a whole file into bytes,
 * writes bytes over a file and renames one file to another. The attribute above the namespace
 * registers the class with the Xamarin.Forms DependencyService. Every method is marked async but
 * awaits nothing, so each runs to its end on the caller's thread and returns a finished task.
 */
using SolroNia.Models.Core;
using Java.IO;
using System;
using System.Threading.Tasks;

[assembly: Xamarin.Forms.Dependency(typeof(SolroNia.Droid.Models.Core.CustomMyFile))]

namespace SolroNia.Droid.Models.Core
{
    public class CustomMyFile : MyFile, MyFile.IFileControls
    {
        public async Task<bool> IExists(string filename)
        {
            // Any exception, including one from an invalid name, is reported as false.
            try
            {
                return Android.App.Application.Context.GetFileStreamPath(filename).Exists();
            }
            catch (FileNotFoundException e)
            { }
            catch (Exception e)
            { }

            return false;
        }

        public async Task<byte[]> IReadResourceBytes(string filename)
        {
            return null;
        }

        public async Task<byte[]> IReadFileBytes(string filename)
        {
            File theFile = null;
            try
            {
                theFile = Android.App.Application.Context.GetFileStreamPath(filename);
            }
            catch (Exception e)
            {
                return null;
            }

            // A name that failed to resolve, or a file that does not exist, reads as null rather
            // than as an empty array.
            if (theFile == null || !theFile.Exists()) return null;

            FileInputStream fis = null;
            try
            {
                int fileSize = (int)theFile.Length();
                byte[] result = new byte[fileSize];
                byte[] tmp = new byte[fileSize];
                fis = new FileInputStream(theFile);
                int totalRead = fis.Read(result, 0, fileSize);
                // Read may return fewer bytes than asked. The loop then reads the rest into tmp
                // and copies each chunk after the bytes already filled. For example, a 100-byte
                // file whose first read gives 60 needs one more read of up to 40, which is copied
                // at offset 60.
                if (totalRead < fileSize)
                {
                    int remainingSize = fileSize - totalRead;
                    while (remainingSize > 0)
                    {
                        totalRead = fis.Read(tmp, 0, remainingSize);
                        Array.Copy(tmp, 0, result, fileSize - remainingSize, totalRead);
                        remainingSize -= totalRead;
                    }
                }
                fis.Close();
                return result;
            }
            catch (IOException e)
            {
                throw e; //rethrow for logging
            }
            finally
            {
                if (fis != null)
                    fis.Close();
            }
        }

        public async Task IWrite(string filename, byte[] content, int offset, int length)
        {
            if (content == null) return;

            FileOutputStream outputStream = null;
            try
            {
                File theFile = Android.App.Application.Context.GetFileStreamPath(filename);

                // A FileOutputStream opened without the append flag truncates the file, so it ends
                // up holding only content[offset..offset+length).
                outputStream = new FileOutputStream(theFile);
                outputStream.Write(content, offset, length);
            }
            finally
            {
                if (outputStream != null)
                    outputStream.Close();
            }
        }

        public async Task IRename(String oldFilename, String newFilename)
        {
            File oldFile = Android.App.Application.Context.GetFileStreamPath(oldFilename);
            File newFile = Android.App.Application.Context.GetFileStreamPath(newFilename);
            // RenameTo reports failure by returning false, which is turned into an IOException
            // naming both files.
            if (!oldFile.RenameTo(newFile))
                throw new IOException("Unable to rename " + oldFilename + " to " + newFilename);
        }
    }
}
