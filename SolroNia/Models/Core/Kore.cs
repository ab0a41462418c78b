/*
 * Holds shared application settings and small helpers. They cover server addresses, a fixed en-US
 * culture for number parsing, a compact version string, map zoom limits that depend on screen
 * size, and checks that detect or strip characters outside Latin-1.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Net;

namespace SolroNia.Models.Core
{
	public static class Kore
	{
		public static string url = "http://www.pricefinder.example/app/";
		public static string urlLogs = "http://www.pricefinder.example/log/";
		public static CultureInfo cultureInfo = new CultureInfo("en-US");

		/// <summary>
		/// Joins at most the first three version parts with no separators and pads the third part
		/// to two digits. For example, "1.2.3" gives "1203" and "1.2.13" gives "1213".
		/// </summary>
		public static string Ver
		{
			get
			{
				string r = "";
				string[] ss = AppInfo.Version.ToString().Split('.');
				for (int i = 0; i < Math.Min(3, ss.Length); i++)
				{
					if (i == 2)
					{
						// Make sure minor revision number is two digit string (add leading zero when needed)
						if (int.TryParse(ss[i], out var n))
							r += n.ToString("00");
						else
							r += ss[i];
					}
					else
						r += ss[i];
				}

				return r;
			}
		}

		/// <summary>
		/// Uses the smaller side of the main page. For example, 400 gives 9, 800 gives 10 and 1200
		/// gives 11.
		/// </summary>
		public static int SafeMinZoomLevel
		{
			get
			{
				double minDimm = Math.Min(MainPage.Current.Width, MainPage.Current.Height);

				if (minDimm < 500) return 9;
				if (minDimm < 1000) return 10;
				return 11;
			}
		}

		/// <summary>
		/// Allows zooming two levels further out than the safe level.
		/// </summary>
		public static int MinZoomLevel => SafeMinZoomLevel - 2;

		/// <summary>
		/// Returns 0 for empty, blank or unparsable input instead of throwing.
		/// </summary>
		public static int StringToInt(this string s)
		{
			if (string.IsNullOrWhiteSpace(s)) return 0;
			if (int.TryParse(s, out var r))
				return r;
			return 0;
		}

		/// <summary>
		/// Flags any control character other than newline, any character above 0xFF (which includes
		/// ordinary non-Latin letters), and any run of surrogates.
		/// </summary>
		public static bool ContainsEmoji(this string str)
		{
			if (string.IsNullOrWhiteSpace(str)) return false;

			for (int i = 0; i < str.Length; i++)
			{
				char c = str[i];
				int sLen = 1;
				if (char.IsSurrogate(str, i))
				{
					while (i + sLen < str.Length && char.IsSurrogate(str, i + sLen)) sLen++;
				}

				// Note: emoji after BMP may differ with char.IsSurrogatePair()==true
				if ((c < 32 && c != '\n') || c > 0x00FF || sLen > 1)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Unlike StringEx.StripEmojis, this returns null for null or blank input. After a removal
		/// the index stays put, so the next character slides into place and is checked too.
		/// </summary>
		public static string StripEmojis(string str)
		{
			if (string.IsNullOrWhiteSpace(str)) return null;

			string text = str;

			for (int i = 0; i < text.Length;)
			{
				char c = text[i];
				int sLen = 1;
				if (char.IsSurrogate(text, i))
				{
					while (i + sLen < text.Length && char.IsSurrogate(text, i + sLen)) sLen++;
				}

				// Note: emoji after BMP may differ with char.IsSurrogatePair()==true
				if ((c < 32 && c != '\n') || c > 0x00FF || sLen > 1)
					text = text.Substring(0, i) + (i + sLen >= text.Length ? "" : text.Substring(i + sLen));
				else
					i++;
			}

			return text.Trim();
		}

		/// <summary>
		/// Null becomes an empty string so the result can always be joined into a query.
		/// </summary>
		public static string UrlEncode(string str)
		{
			if (str == null) return "";
			return WebUtility.UrlEncode(str);
		}

	}
}
