// Test helpers: the price service and the device started as a person starts them, driven by the device's commands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SolroNia.Tests
{
	/// <summary>
	/// Runs the PriceServer stub as a child process on a free loopback port. Its standard output is
	/// kept as Log so tests can search it for the requests it received.
	/// </summary>
	public sealed class Server : IDisposable
	{
		public readonly int Port;
		public readonly string Data;
		readonly Process proc;
		readonly StringBuilder log = new StringBuilder();

		public Server(string data = null, string args = "")
		{
			Data = data ?? Phone.NewFolder();
			// Port 0 lets the system choose a free port. The port is read and the listener stopped
			// before the service is told to bind it.
			var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
			proc = Phone.Start("PriceServer", $"--port {Port} --data \"{Data}\" {args}", null);
			// Output arrives on another thread, so appends and the Log getter share one lock.
			proc.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
			proc.BeginOutputReadLine();
			// Tries to connect up to 100 times, 100 ms apart, which is about ten seconds. The
			// constructor returns only once a connection succeeds.
			for (int i = 0; i < 100; i++)
			{
				try { using (new TcpClient("127.0.0.1", Port)) return; } catch (SocketException) { System.Threading.Thread.Sleep(100); }
			}
			throw new Exception("price service did not start");
		}

		public string Log { get { lock (log) return log.ToString(); } }

		/// <summary>
		/// Kill(true) also ends child processes. Exceptions are swallowed so disposal never fails a
		/// test.
		/// </summary>
		public void Dispose() { try { proc.Kill(true); proc.WaitForExit(); } catch (Exception) { } }
	}

	/// <summary>
	/// Drives the Device stub through stdin and stdout. Every command's output ends with an ok line
	/// or an error: line.
	/// </summary>
	public sealed class Phone : IDisposable
	{
		public readonly string Data;
		readonly Process proc;
		readonly StringBuilder all = new StringBuilder();

		public static string Root
		{
			get
			{
				// Walks up from the test output folder to the one holding SolroNia.slnx, where the
				// stubs folder is found.
				var d = new DirectoryInfo(AppContext.BaseDirectory);
				while (!File.Exists(Path.Combine(d.FullName, "SolroNia.slnx"))) d = d.Parent;
				return d.FullName;
			}
		}

		public static string NewFolder()
		{
			string f = Path.Combine(Path.GetTempPath(), "solronia-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(f);
			return f;
		}

		internal static Process Start(string project, string args, Dictionary<string, string> env)
		{
			// For a base directory ending bin/Debug/net10.0/, trimming the slash and taking the
			// parent's name gives Debug. The stub is then loaded from its own bin/Debug/net10.0
			// build.
			string config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
			var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(Root, "stubs", project, "bin", config, "net10.0", project + ".dll")}\" {args}")
			{ RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
			if (env != null) foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
			var p = Process.Start(psi);
			// Standard error is echoed to the test console, prefixed with the project name.
			p.ErrorDataReceived += (s, e) => { if (e.Data != null) Console.Error.WriteLine(project + ": " + e.Data); };
			p.BeginErrorReadLine();
			return p;
		}

		/// <summary>Starts the device on a data folder (new if null) with the service behind the proxy setting, in the language given (LANG).</summary>
		public Phone(Server server, string data = null, string args = "", string lang = null) : this(server?.Port ?? 9, data, args, lang) { }

		/// <summary>
		/// http_proxy sends the device's HTTP requests to the given port, either a Server or
		/// another listener. The first wait's reply takes in whatever the device printed while
		/// starting.
		/// </summary>
		public Phone(int port, string data, string args = "", string lang = null)
		{
			Data = data ?? NewFolder();
			var env = new Dictionary<string, string> { ["http_proxy"] = "http://127.0.0.1:" + port };
			if (lang != null) env["LANG"] = lang;
			proc = Start("Device", $"--data \"{Data}\" {args}", env);
			Do("wait 1500");
		}

		/// <summary>Sends one command and returns what the device printed for it.</summary>
		public string Do(string command)
		{
			// Flushes so the device receives the line immediately.
			proc.StandardInput.WriteLine(command);
			proc.StandardInput.Flush();
			var sb = new StringBuilder();
			var read = proc.StandardOutput.ReadLineAsync();
			while (true)
			{
				// Each line gets up to 90 seconds. A timeout or end of stream throws with the
				// command and the lines read so far.
				if (!read.Wait(TimeSpan.FromSeconds(90))) throw new TimeoutException(command + "\n" + sb);
				string line = read.Result;
				if (line == null) throw new Exception("device stopped after: " + command + "\n" + sb);
				// Every line, including ok, goes into Output, but only the lines before ok are
				// returned.
				all.AppendLine(line);
				if (line == "ok") return sb.ToString();
				if (line.StartsWith("error:")) throw new Exception(command + ": " + line + "\n" + sb);
				sb.AppendLine(line);
				read = proc.StandardOutput.ReadLineAsync();
			}
		}

		public string Show() => Do("show");

		/// <summary>Everything the device printed so far.</summary>
		public string Output => all.ToString();

		public void Dispose()
		{
			// Quit lets the device finish on its own. After 5 seconds it is killed.
			try { proc.StandardInput.WriteLine("quit"); if (!proc.WaitForExit(5000)) proc.Kill(true); } catch (Exception) { }
		}
	}
}
