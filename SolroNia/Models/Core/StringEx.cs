/*
 * String helpers for lenient number parsing, title casing, removing or encoding characters outside
 * Latin-1, tidying multi-line text, and pulling text from between XML tags or other markers.
 * Passing the end position back out lets callers scan forward through a document one block at a
 * time.
 */
using System;
using System.Collections.Generic;

namespace SolroNia.Models.Core
{
	public static class StringEx
	{
		public static int StrLength(this string s)
		{
			return s==null? 0 : s.Length;
		}

		/// <summary>
		/// Reads optional leading '-' and then digits, stopping at the first non-digit. For
		/// example, "-12ab" gives -12 and "abc" gives 0. Reading at most 18 characters keeps the
		/// result within a long.
		/// </summary>
		public static long ToLong(this string s)
		{
			if (s == null || s.Length == 0) return 0;

			long r = 0;
			long sign;
			int i;
			int max = Math.Min(s.Length, 18);
			if (s[0] == '-')
			{
				sign = -1;
				i = 1;
			}
			else
			{
				sign = 1;
				i = 0;
			}
			
			while (i < max)
			{
				if (s[i] < '0' || s[i] > '9') break;
				r = r * 10 + s[i] - '0';
				i++;
			}

			return r * sign;
		}

		public static int ToInt(this string s)
		{
			// Values outside the int range keep only their low 32 bits.
			return (int)s.ToLong();
		}

		public static double ToDouble(this string s)
		{
			if (s == null || s.Length == 0) return 0;
			try
			{
				// Always parses with en-US rules, so a dot is the decimal separator. Any failure
				// gives 0.
				return Convert.ToDouble(s, Kore.cultureInfo);
			}
			catch (Exception)
			{
				return 0;
			}
		}

		public static string ToTitleCase(this string s)
		{
			if (string.IsNullOrWhiteSpace(s)) return s;

			// Splits on single spaces; empty pieces from double spaces are dropped, so "diesel
			// lpg" becomes "Diesel LPG".
			string[] ss = s.ToUpper().Split(' ');

			string result = "";

			for (int i = 0; i < ss.Length; i++)
			{
				
				if (ss[i].ToUpper() == "LPG") result += "LPG ";
				else if (ss[i].ToUpper() == "CSV") result += "CSV ";
				else if (ss[i].Length > 0) result += ss[i].Substring(0, 1) + ss[i].Substring(1).ToLower() + " ";
			}

			return result.Trim();
		}

		/// <summary>
		/// Removes the same characters as Kore.StripEmojis and returns the trimmed result.
		/// </summary>
		public static string StripEmojis(this string str)
		{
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
		/// Turns valid surrogate pairs into decimal HTML entities. Lone surrogates, control
		/// characters other than newline, and characters above 0xFF are dropped.
		/// </summary>
		public static string AllowEmojis(this string str)
		{
			string text = str;

			for (int i = 0; i < text.Length;)
			{
				char c = text[i];
				if (char.IsSurrogate(text,i))
				{
					if (text[i] >= 0xD800 && text[i] <= 0xDBFF && i + 1 < text.Length && text[i + 1] >= 0xDC00 && text[i + 1] <= 0xDFFF)
					{
						// Surrogate pair
						int uc = (((text[i] - 0xD800) << 10) + (text[i + 1] - 0xDC00)) + 0x10000;
						string rep = "&#" + uc.ToString() + ";";
						text = text.Substring(0, i) + rep + text.Substring(i+2);
						// Steps past the inserted entity so its characters are not examined again.
						i += rep.Length;
					}
					else
					{
						text = text.Substring(0, i) + text.Substring(i + 1);
					}
				}
				else if ((c < 32 && c != '\n') || c > 0x00FF)
					text = text.Substring(0, i) + text.Substring(i + 1);
				else
					i++;
			}

			return text.Trim();
		}

		/// <summary>
		/// Trims every line and collapses each run of blank lines into one, so "a\n\n\n b" becomes
		/// "a\n\nb". Trailing blank lines are removed.
		/// </summary>
		public static string TrimInnerText(this string str)
		{
			if (str == null) return str;

			string[] ss = str.Split('\n');
			string result = "";
			bool skipping = false;

			foreach (var s in ss)
			{
				var ts = s.Trim();
				if (ts.Length > 0)
				{
					result += ts + "\n";
					skipping = false;
				}
				else
				{
					if (skipping == false) result += ts + "\n";
					skipping = true;
				}
			}

			return result.TrimEnd();
		}

		public static string ToSafeText(this string str, bool allowReturn, bool allowEmojis = false)
		{
			if (str == null) return "";
			string r = str;

			r = r.Replace("‘", "'");
			// Line endings are made uniform first, so the later steps only have to deal with '\n'.
			r = r.Replace("\r\n", "\n").Replace('\r', '\n');
			if (!allowEmojis) r = r.StripEmojis();
			if (!allowReturn) r = r.Replace("\n", "");
			else r = r.TrimInnerText();

			return r;
		}

		public static string GetXMLString(this string xml, string key, int start = 0)
		{
			return xml.GetXMLString(key, start, out _);
		}

		/// <summary>
		/// Finds the first &lt;key&gt; at or after start and returns the text up to the next
		/// &lt;/key&gt;. end is set to the start of that closing tag, so the next call can resume
		/// there. If either tag is missing, the result is null and end stays at start.
		/// </summary>
		public static string GetXMLString(this string xml, string key, int start, out int end)
		{
			end = start;
			int firstPos = xml.IndexOf("<" + key + ">", start);
			if (firstPos == -1) return null;
			firstPos = firstPos + key.Length + 2;
			int secondPos = xml.IndexOf("</" + key + ">", firstPos);
			if (secondPos == -1) return null;
			end = secondPos;
			return xml.Substring(firstPos, secondPos - firstPos);
		}

		public static string GetTextBlock(this string text, string header, string footer, int start, int end)
		{
			return text.GetTextBlock(header, footer, start, end, out _);
		}

		/// <summary>
		/// Works like GetXMLString with any header and footer. The end parameter is not used to
		/// limit the search.
		/// </summary>
		public static string GetTextBlock(this string text, string header, string footer, int start, int end, out int endOut)
		{
			endOut = start;

			int headStart = text.IndexOf(header, start);
			if (headStart == -1) return null;
			headStart = headStart + header.Length;
			int footerStart = text.IndexOf(footer, headStart);
			if (footerStart == -1) return null;
			endOut = footerStart;
			return text.Substring(headStart, footerStart - headStart);
		}

		/// <summary>
		/// Splits case-insensitively on each delimiter in turn and keeps the matched text, in its
		/// original casing, at the odd indexes. Example: "aXbXcd" with "x" gives a, X, b, X, cd.
		/// Only the pieces at even indexes are searched again.
		/// </summary>
		public static List<string> SplitAndKeep(string s, params string[] delims)
		{
			var start = new List<string>() { s };

			foreach (var delim in delims)
			{
				for (int x = 0; x < start.Count; x += 2)
				{
					int idx = start[x].ToLower().IndexOf(delim.ToLower());
					if (idx > -1 && start[x].Length > idx + 2)
					{
						string split1 = start[x].Substring(0, idx);
						string split2 = start[x].Substring(idx, delim.Length);
						string split3 = start[x].Substring(idx + delim.Length);
						start[x] = split1;
						start.Insert(x + 1, split2);
						start.Insert(x + 2, split3);
					}
				}
			}

			return start;
		}

		/// <summary>
		/// Removes the prefix once if it is present; otherwise returns the input unchanged.
		/// </summary>
		public static string ClipStart(this string s, string clip)
		{
			if (s.StartsWith(clip)) return s.Substring(clip.Length);
			return s;
		}

		public static string ClipEnd(this string s, string clip)
		{
			if (s.EndsWith(clip)) return s.Substring(0, s.Length - clip.Length);
			return s;
		}


	}
}
