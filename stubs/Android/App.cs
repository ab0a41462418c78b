// Stand-in for Mono.Android's app model (Android.App/Content/OS/Provider/Runtime/Util/Views/Widget/Net) on the device's data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.All)]
	public sealed class GeneratedEnumAttribute : Attribute { }

	public static class ResourceIdManager
	{
		public static void UpdateIdValues() { }
	}
}

namespace Android.Net
{
	public class Uri
	{
		readonly string s;
		Uri(string s) => this.s = s;
		public static Uri Parse(string s) => new Uri(s);
		public override string ToString() => s;
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }
	public enum Permission { Denied = -1, Granted = 0 }
}

namespace Android.Content.Res
{
	// The app's resources: files under Resources/<type>/ beside the program, ids from the app's Resource class
	// (its nested Drawable/Raw/Style constants), and an id for each other file as aapt would give one.
	public class Resources
	{
		public class NotFoundException : Java.Lang.Exception { public NotFoundException(string m) : base(m) { } }
		public static string Folder => Path.Combine(AppContext.BaseDirectory, "Resources");
		public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
		Dictionary<int, (string type, string name)> byId;
		Dictionary<(string, string), int> byName;

		void Load()
		{
			if (byId != null) return;
			byId = new Dictionary<int, (string, string)>(); byName = new Dictionary<(string, string), int>();
			foreach (var t in AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } }).Where(t => t.Name == "Resource"))
				foreach (var n in t.GetNestedTypes())
					foreach (var f in n.GetFields().Where(f => f.IsLiteral && f.FieldType == typeof(int)))
						Add(n.Name.ToLowerInvariant(), f.Name, (int)f.GetRawConstantValue());
			int next = 0x7e000000;
			if (Directory.Exists(Folder))
				foreach (var d in Directory.GetDirectories(Folder).OrderBy(d => d))
					foreach (var f in Directory.GetFiles(d).OrderBy(f => f))
					{
						var key = (Path.GetFileName(d).Split('-')[0], Path.GetFileNameWithoutExtension(f).Split('.')[0]);
						if (!byName.ContainsKey(key)) Add(key.Item1, key.Item2, next++);
					}
		}

		void Add(string type, string name, int id) { byName[(type, name)] = id; byId[id] = (type, name); }

		public int GetIdentifier(string name, string defType, string defPackage)
		{
			Load();
			// defPackage is ignored in this stub, and only a bare name is looked up, while
			// Android's getIdentifier also resolves full names such as package:type/name.
			return byName.TryGetValue((defType, name), out int id) ? id : 0;
		}

		// the file of a resource id and the density it was made for (plain folders are mdpi)
		public string GetPath(int id, out float density)
		{
			Load();
			density = 1;
			if (!byId.TryGetValue(id, out var r)) throw new NotFoundException("Resource ID #0x" + id.ToString("x"));
			// This stub takes the first matching file, searching folders from the shortest name,
			// and reads density from that folder name, while Android picks the folder that best
			// fits the device's density.
			foreach (var d in Directory.GetDirectories(Folder, r.type + "*").OrderBy(d => d.Length))
				foreach (var f in Directory.GetFiles(d, r.name + ".*"))
				{
					var q = Path.GetFileName(d);
					density = q.Contains("xxxhdpi") ? 4 : q.Contains("xxhdpi") ? 3 : q.Contains("xhdpi") ? 2 : q.Contains("hdpi") ? 1.5f : 1;
					return f;
				}
			throw new NotFoundException(r.type + "/" + r.name);
		}

		public Stream OpenRawResource(int id) => File.OpenRead(GetPath(id, out _));
	}
}

namespace Android.Util
{
	public class DisplayMetrics
	{
		/// <summary>
		/// These are fixed values in this stub; on Android they come from the actual display.
		/// </summary>
		public float Density { get; set; } = 2.625f;
		public int WidthPixels { get; set; } = 1079;
		public int HeightPixels { get; set; } = 2153;
	}
}

namespace Android.Views
{
	public class View
	{
		public View(Context context) => Context = context;
		public Context Context { get; }
		public int Width { get; set; }
		public int Height { get; set; }
	}
}

namespace Android.Widget
{
	public class FrameLayout : Android.Views.View
	{
		public FrameLayout(Context context) : base(context) { }
	}
}

namespace Android.OS
{
	public class Bundle { }

	// The main thread's message loop: one thread runs posted work in time order; it is the UI thread's
	// SynchronizationContext. Busy counts work running off the loop that the device waits for.
	public sealed class Looper : SynchronizationContext
	{
		public static readonly Looper MainLooper = new Looper();
		public static int Busy;
		readonly SortedDictionary<(long due, long seq), (Action a, bool frame)> queue = new SortedDictionary<(long, long), (Action, bool)>();
		long seq;
		public Thread Thread { get; private set; }
		public long LastWork { get; private set; }
		public static long Now => Environment.TickCount64;
		public bool IsCurrent => Thread.CurrentThread == Thread;

		public void Post(Action a, long delayMs = 0, bool frame = false)
		{
			lock (queue) { queue.Add((Now + delayMs, seq++), (a, frame)); Monitor.Pulse(queue); }
		}

		public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

		public override void Send(SendOrPostCallback d, object state)
		{
			if (IsCurrent) { d(state); return; }
			var done = new ManualResetEventSlim(); Exception ex = null;
			Post(() => { try { d(state); } catch (Exception e) { ex = e; } finally { done.Set(); } });
			done.Wait();
			if (ex != null) throw ex;
		}

		public void Start()
		{
			Thread = new Thread(Loop) { IsBackground = true, Name = "main" };
			Thread.Start();
		}

		void Loop()
		{
			SetSynchronizationContext(this);
			while (true)
			{
				(Action a, bool frame) item;
				lock (queue)
				{
					while (true)
					{
						var first = queue.Keys.FirstOrDefault();
						if (queue.Count > 0 && first.due <= Now) { item = queue[first]; queue.Remove(first); break; }
						Monitor.Wait(queue, queue.Count > 0 ? (int)Math.Max(1, first.due - Now) : -1);
					}
				}
				// An exception here is only logged, and the loop goes on, while on Android an
				// unhandled exception on the main thread ends the app.
				try { item.a(); }
				catch (Exception e) { Console.Error.WriteLine("exception on the UI thread: " + e); }
				if (!item.frame) LastWork = Now;
			}
		}

		// nothing ran for quietMs and nothing (but animation frames) is due within quietMs
		public bool IsIdle(int quietMs)
		{
			lock (queue)
				return Now - LastWork >= quietMs && Busy == 0 && !queue.Any(kv => !kv.Value.frame && kv.Key.due - Now < quietMs);
		}
	}
}

namespace Android.Content
{
	public enum FileCreationMode { Private = 0 }
	public class ContentResolver { }

	public class Intent
	{
		public Intent() { }
		public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
		public string Action { get; set; }
		public Android.Net.Uri Data { get; set; }
		public string DataString => Data?.ToString();
	}

	public interface ISharedPreferences
	{
		bool Contains(string key);
		ISharedPreferencesEditor Edit();
	}

	public interface ISharedPreferencesEditor
	{
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		void Apply();
		bool Commit();
	}

	// shared preferences kept as <data>/shared_prefs/<name>.xml
	class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
	{
		readonly string path;
		readonly XElement map;
		public SharedPreferences(string path)
		{
			this.path = path;
			map = File.Exists(path) ? XElement.Load(path) : new XElement("map");
		}
		public bool Contains(string key) => map.Elements().Any(e => (string)e.Attribute("name") == key);
		/// <summary>
		/// Edit returns the live map in this stub, so puts show before Commit or Apply, unlike
		/// Android, where edits stay unseen until then.
		/// </summary>
		public ISharedPreferencesEditor Edit() => this;
		public ISharedPreferencesEditor PutBoolean(string key, bool value)
		{
			map.Elements().Where(e => (string)e.Attribute("name") == key).Remove();
			map.Add(new XElement("boolean", new XAttribute("name", key), new XAttribute("value", value ? "true" : "false")));
			return this;
		}
		/// <summary>
		/// Apply writes the file at once and Commit always returns true in this stub, while
		/// Android's Apply writes in the background.
		/// </summary>
		public void Apply() => Commit();
		public bool Commit()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			map.Save(path);
			return true;
		}
	}

	public class Context
	{
		static readonly Android.Content.Res.Resources resources = new Android.Content.Res.Resources();
		// the app's data folder: the parent of its files folder (HOME, SpecialFolder.Personal)
		public static string DataDir => Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.Personal).TrimEnd('/'));
		public Android.App.ApplicationInfo ApplicationInfo => new Android.App.ApplicationInfo { DataDir = DataDir };
		public Context BaseContext => this;
		public string PackageName => "com.solronia.droid";
		public ContentResolver ContentResolver { get; } = new ContentResolver();
		public Android.Content.Res.Resources Resources => resources;

		public Java.IO.File GetFileStreamPath(string name)
		{
			if (name.Contains('/')) throw new Java.Lang.IllegalArgumentException("File " + name + " contains a path separator");
			return new Java.IO.File(Path.Combine(DataDir, "files", name));
		}

		public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => new SharedPreferences(Path.Combine(DataDir, "shared_prefs", name + ".xml"));
	}
}

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
		public bool Exported { get; set; }
	}

	public enum Result { Canceled = 0, Ok = -1 }

	public class ApplicationInfo
	{
		public string DataDir { get; set; }
	}

	public class Application : Context
	{
		public static Context Context { get; } = new Application();
	}

	public class Activity : Context
	{
		public Intent Intent { get; set; } = new Intent();
		public int ThemeResId { get; private set; }
		public bool IsFinishing { get; private set; }

		public virtual void SetTheme(int resid) => ThemeResId = resid;
		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnStart() { }
		protected virtual void OnResume() { }
		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
		public virtual void OnBackPressed() => Finish();
		/// <summary>
		/// In this stub, Finish only sets IsFinishing and runs no lifecycle callbacks, while
		/// Android goes on to pause, stop and destroy the activity.
		/// </summary>
		public void Finish() => IsFinishing = true;

		// what the system does to bring the activity up
		public void PerformLaunch(Bundle savedInstanceState)
		{
			OnCreate(savedInstanceState);
			OnStart();
			OnResume();
		}
	}
}

namespace Android.Provider
{
	public static class Settings
	{
		public static class Secure
		{
			public const string AndroidId = "android_id";

			// android_id: made once for this device and kept in its data folder
			public static string GetString(ContentResolver resolver, string name)
			{
				if (name != AndroidId) return null;
				var f = Path.Combine(Context.DataDir, "android_id");
				if (!File.Exists(f)) File.WriteAllText(f, Java.Util.UUID.RandomUUID().ToString().Replace("-", "").Substring(0, 16));
				return File.ReadAllText(f).Trim();
			}
		}

		public static class Global
		{
			public const string AnimatorDurationScale = "animator_duration_scale", TransitionAnimationScale = "transition_animation_scale";
			// the phone keeps the developer options' scales at their default
			public static float GetFloat(ContentResolver resolver, string name, float def) => def;
		}
	}
}
