// Stand-in for Java.Lang/IO/Net/Util as Xamarin.Android binds them: files on the data folder, HTTP over HttpClient (honours http_proxy).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using Android.OS;

namespace Java.Lang
{
	public class Exception : System.Exception { public Exception(string message) : base(message) { } }
	public class IllegalArgumentException : Exception { public IllegalArgumentException(string message) : base(message) { } }

	public class Thread
	{
		readonly Action run;
		public Thread(Action runnable) => run = runnable;

		public void Start()
		{
			// An exception from run is only written to stderr and ends this thread, while on
			// Android an uncaught exception in a Java thread ends the whole app.
			Interlocked.Increment(ref Looper.Busy);
			new System.Threading.Thread(() =>
			{
				try { run(); }
				catch (System.Exception e) { Console.Error.WriteLine("uncaught exception in a thread: " + e); }
				finally { Interlocked.Decrement(ref Looper.Busy); }
			}) { IsBackground = true }.Start();
		}
	}
}

namespace Java.Util
{
	public class UUID
	{
		readonly Guid g;
		UUID(Guid g) => this.g = g;
		public static UUID RandomUUID() => new UUID(Guid.NewGuid());
		public override string ToString() => g.ToString();
	}
}

namespace Java.IO
{
	public class IOException : Java.Lang.Exception { public IOException(string message) : base(message) { } }
	public class FileNotFoundException : IOException { public FileNotFoundException(string message) : base(message) { } }

	public class File
	{
		public File(string path) => Path = path;
		public string Path { get; }
		public bool Exists() => System.IO.File.Exists(Path) || System.IO.Directory.Exists(Path);
		public long Length() => System.IO.File.Exists(Path) ? new System.IO.FileInfo(Path).Length : 0;

		public bool RenameTo(File dest)
		{
			try { System.IO.File.Move(Path, dest.Path, true); return true; }
			catch (System.Exception) { return false; }
		}
	}

	public class FileInputStream
	{
		readonly System.IO.Stream s;
		public FileInputStream(File file)
		{
			try { s = System.IO.File.OpenRead(file.Path); }
			catch (System.Exception e) { throw new FileNotFoundException(file.Path + ": " + e.Message); }
		}
		public int Read(byte[] b, int off, int len) { int n = s.Read(b, off, len); return n == 0 && len > 0 ? -1 : n; }
		public void Close() => s.Dispose();
	}

	public class FileOutputStream
	{
		readonly System.IO.Stream s;
		public FileOutputStream(File file)
		{
			try { s = System.IO.File.Create(file.Path); }
			catch (System.Exception e) { throw new FileNotFoundException(file.Path + ": " + e.Message); }
		}
		public void Write(byte[] b, int off, int len) => s.Write(b, off, len);
		public void Close() => s.Dispose();
	}
}

namespace Java.Net
{
	public class URL
	{
		readonly string spec;
		public URL(string spec) => this.spec = spec;
		public URLConnection OpenConnection() => new HttpURLConnection(spec);
	}

	public abstract class URLConnection
	{
		/// <summary>
		/// Stored but never read, so requests use the shared HttpClient's own timeout, whereas Java
		/// applies this value while connecting.
		/// </summary>
		public int ConnectTimeout { get; set; }
		public bool UseCaches { get; set; } = true;
		public bool DoInput { get; set; } = true;
		public bool DoOutput { get; set; }
	}

	public class HttpURLConnection : URLConnection
	{
		static readonly HttpClient client = new HttpClient();
		readonly string url;
		readonly List<KeyValuePair<string, string>> props = new List<KeyValuePair<string, string>>();
		System.IO.MemoryStream body;
		System.IO.Stream response;

		internal HttpURLConnection(string url) => this.url = url;
		public string RequestMethod { get; set; } = "GET";
		/// <summary>
		/// Set only once InputStream has sent the request, so it reads 0 before that, while Java's
		/// getResponseCode connects by itself when needed.
		/// </summary>
		public int ResponseCode { get; private set; }
		public void SetRequestProperty(string key, string value) => props.Add(new KeyValuePair<string, string>(key, value));
		public System.IO.Stream OutputStream => body ??= new System.IO.MemoryStream();

		public System.IO.Stream InputStream
		{
			get
			{
				if (response != null) return response;
				var req = new HttpRequestMessage(new HttpMethod(RequestMethod), url);
				if (body != null) req.Content = new ByteArrayContent(body.ToArray());
				foreach (var p in props)
					if (p.Key != "Content-Length" && p.Key != "Connection" && !req.Headers.TryAddWithoutValidation(p.Key, p.Value))
						req.Content?.Headers.TryAddWithoutValidation(p.Key, p.Value);
				Interlocked.Increment(ref Looper.Busy);
				try
				{
					var resp = client.Send(req);
					ResponseCode = (int)resp.StatusCode;
					if (ResponseCode == 404 || ResponseCode == 410) throw new Java.IO.FileNotFoundException(url);
					if (ResponseCode >= 400) throw new Java.IO.IOException("Server returned HTTP response code: " + ResponseCode + " for URL: " + url);
					return response = resp.Content.ReadAsStream();
				}
				catch (System.Exception e) when (!(e is Java.IO.IOException)) { throw new Java.IO.IOException(e.Message); }
				finally { Interlocked.Decrement(ref Looper.Busy); }
			}
		}
	}
}
