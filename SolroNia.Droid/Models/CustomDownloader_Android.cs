/*
 * Sends an HTTP form POST on Android and returns the response body as text, or null when any step
 * fails. Post builds a URL-encoded body and runs the blocking Java networking on a separate Java
 * thread. It then polls a shared waiting flag every 50 ms until that thread has stored its result.
 * ByteArray is the growable buffer the thread fills from the response stream before the bytes are
 * decoded as UTF-8.
 */
using SolroNia.Models;
using SolroNia.Models.Core;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

[assembly: Xamarin.Forms.Dependency(typeof(SolroNia.Droid.Models.CustomDownloader))]

namespace SolroNia.Droid.Models
{
    public class CustomDownloader : Downloader, Downloader.IDownloaderControls
    {
        async Task<string> Downloader.IDownloaderControls.Post(string _url, string[] _keys, string[] _data)
        {
            // The local post function captures retVal and waiting. It must set retVal before
            // clearing waiting, because the polling loop returns retVal as soon as it sees false.
            string retVal = null;
            bool waiting = true;

            void post()
            {
                ByteArray arr = new ByteArray(10000);
                System.IO.Stream inStream = null;

                //create post message
                string postMessage = "";
                // _data is indexed in step with _keys, so it needs at least as many entries. Only
                // values go through Kore.UrlEncode; keys are used as given. Keys {a,b} give
                // "a=X&b=Y&", with X and Y the encoded values and the trailing ampersand kept.
                for (int i = 0; i < _keys.Length; i++)
                    postMessage += _keys[i] + "=" + Kore.UrlEncode(_data[i]) + "&";

                try
                {
                    Java.Net.URL url = new Java.Net.URL(_url);
                    Java.Net.HttpURLConnection connection = (Java.Net.HttpURLConnection)url.OpenConnection();

                    connection.ConnectTimeout = 30000; // 30 seconds
                    connection.UseCaches = false;        // Post doesn't use caches
                    connection.DoInput = true;                       // I will want to read the response
                    connection.DoOutput = true;                      // I will want to send some data
                    connection.RequestMethod = "POST";

                    connection.SetRequestProperty("Connection", "Keep-Alive");
                    connection.SetRequestProperty("Content-Type", "application/x-www-form-urlencoded; charset=utf-8");
                    // The length is the UTF-8 byte count of the same string written below, so
                    // header and body agree.
                    connection.SetRequestProperty("Content-Length", Encoding.UTF8.GetByteCount(postMessage).ToString());

                    /* write */
                    System.IO.Stream outStream = connection.OutputStream;
                    byte[] b2 = System.Text.Encoding.UTF8.GetBytes(postMessage);
                    outStream.Write(b2, 0, b2.Length);
                    outStream.Flush();
                    outStream.Close();

                    /* read */
                    inStream = connection.InputStream;
                }
                catch (System.Exception)
                {
                    // Any failure connecting, writing or getting the response stream clears arr,
                    // which skips the read and leaves retVal null.
                    inStream = null;
                    arr = null;
                }

                if (arr != null)
                {
                    int read;
                    byte[] data = new byte[1024];
                    try
                    {
                        do
                        {
                            // Reads 1 KB chunks until Read returns 0 or less. A read error also
                            // clears arr, so the caller gets null rather than a partial body.
                            read = inStream.Read(data, 0, 1024); if (read > 0) arr.AppendBytes(data, 0, read);
                        }
                        while (read > 0);

                        inStream.Close();
                    }
                    catch (System.Exception)
                    {
                        arr = null;
                    }

                    if (arr != null)
                        retVal = arr.ToString();
                }

                waiting = false;
            }

            // The network work runs off the awaiting context. Because the loop below checks in 50
            // ms steps, completion is noticed up to 50 ms late.
            new Java.Lang.Thread(() => post()).Start();
            while (waiting)
                await Task.Delay(50);

            return retVal;
        }
    }

    public class ByteArray
    {
        private byte[] _buffer;
        private int _length;
        private int _pos;

        public ByteArray(int size)
        {
            _buffer = new byte[Math.Max(0, size)];
            _length = 0;
            _pos = 0;
        }

        public void Clear()
        {
            _buffer = null;
            _length = 0;
            _pos = 0;
        }

        public byte[] GetBuffer()
        {
            return _buffer;
        }

        public int GetLength()
        {
            return _length;
        }

        private void Expand(int newlen)
        {
            // Capacity doubles or jumps straight to the needed size, whichever is larger. With
            // 9500 bytes in a 10000-byte buffer, a 1024-byte append gives newlen 10524 and a new
            // 20000-byte buffer. From a zero-size buffer doubling gives 0, so newlen wins.
            byte[] tmp = new byte[Math.Max(_buffer.Length << 1, newlen)];
            Buffer.BlockCopy(_buffer, 0, tmp, 0, _length);
            _buffer = tmp;
        }

        public void AppendBytes(byte[] b, int off, int len)
        {
            if (b == null || len == 0)
                return;

            int newlen = _length + len;
            if (newlen > _buffer.Length)
                Expand(newlen);

            Buffer.BlockCopy(b, off, _buffer, _length, len);
            _length = newlen;
        }

        public byte[] ToByteArray()
        {
            byte[] res = new byte[_length];
            if (_length > 0)
                Buffer.BlockCopy(_buffer, 0, res, 0, _length);
            return res;
        }

        public new string ToString()
        {
            // Decodes only the first _length bytes. Declared with new, it hides object.ToString,
            // so a call through an object-typed reference does not reach it.
            return Encoding.UTF8.GetString(_buffer, 0, _length);
        }
    }
}
