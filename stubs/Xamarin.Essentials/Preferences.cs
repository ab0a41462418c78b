// Stand-in for Xamarin.Essentials Preferences: key/values kept in <data>/shared_prefs/essentials.xml (Android shared-prefs format).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Xamarin.Essentials
{
	public static class Preferences
	{
		static readonly object gate = new object();
		static string loadedPath;
		static Dictionary<string, object> values;

		// <data>/shared_prefs/essentials.xml, the device's HOME being <data>/files (UserProfile is HOME; on .NET Personal is HOME/Documents)
		public static string FilePath => Path.Combine(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('/')), "shared_prefs", "essentials.xml");

		public static string Get(string key, string defaultValue) => Get<string>(key, defaultValue);
		public static int Get(string key, int defaultValue) => Get<int>(key, defaultValue);
		public static bool Get(string key, bool defaultValue) => Get<bool>(key, defaultValue);

		public static void Set(string key, string value) => Put(key, value);
		public static void Set(string key, int value) => Put(key, value);
		public static void Set(string key, bool value) => Put(key, value);

		/// <summary>
		/// Only string, int and bool values are kept here, and a value stored under another type
		/// gives the default. Xamarin.Essentials Preferences also has overloads for long, double,
		/// float and DateTime.
		/// </summary>
		static T Get<T>(string key, T defaultValue)
		{
			lock (gate)
				return Values().TryGetValue(key, out var v) && v is T t ? t : defaultValue;
		}

		static void Put(string key, object value)
		{
			lock (gate)
			{
				var map = Values();
				if (value == null) map.Remove(key); else map[key] = value;
				Directory.CreateDirectory(Path.GetDirectoryName(loadedPath));
				new XDocument(new XElement("map", map.Select(kv => kv.Value is string s
					? new XElement("string", new XAttribute("name", kv.Key), s)
					: new XElement(kv.Value is bool ? "boolean" : "int", new XAttribute("name", kv.Key), new XAttribute("value", kv.Value is bool b ? (b ? "true" : "false") : kv.Value.ToString()))))).Save(loadedPath);
			}
		}

		// loaded on first use, and again if the data folder (HOME) changes
		static Dictionary<string, object> Values()
		{
			string path = FilePath;
			if (values != null && path == loadedPath) return values;
			values = new Dictionary<string, object>();
			loadedPath = path;
			if (File.Exists(path))
				foreach (var e in XDocument.Load(path).Root.Elements())
				{
					string name = (string)e.Attribute("name"), v = (string)e.Attribute("value");
					switch (e.Name.LocalName)
					{
						case "string": values[name] = e.Value; break;
						case "int": values[name] = int.Parse(v); break;
						case "boolean": values[name] = v == "true"; break;
					}
				}
			return values;
		}
	}
}
