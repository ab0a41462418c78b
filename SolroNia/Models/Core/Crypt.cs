/*
 * Turns a Site into an obscured copy and back again. Text fields go through a base64-style coder
 * that uses its own 64-character table and a footer character for padding. Integer fields are
 * scaled by 1000, offset, and given random noise. Coordinates are scaled to millionths and XORed
 * with fixed keys. EncryptSite builds a new Site and copies id and the time fields unchanged,
 * while DecryptSite rewrites the given Site in place. Both coders share one lazily built reverse
 * lookup table.
 */
using System;

namespace SolroNia.Models.Core
{
	public class Crypt
	{
		/// <summary>
		/// Seeded with the current UTC seconds; it supplies the 0..999 noise that EncodeInt adds
		/// and DecodeInt discards.
		/// </summary>
		static Random rnd = new Random(Time.UtcNow());
		static char[] ALPHABET = "6QNSjoCtL7xKZlXf0,rvnhPUdg18RI9WzYHOime2uMGqaEDkB4T3wF.AV!yspJb5".ToCharArray();
		static string FOOTER = "c";
		/// <summary>
		/// Reverse lookup from a table character to its index. Whichever coder runs first builds
		/// it. Its 128 slots cover only character codes below 128.
		/// </summary>
		static int[] toInt = null;

		static Site newSite;

		public static Site EncryptSite(Site s)
		{
			newSite = new Site();
			newSite.id = s.id;
			newSite.name = MyBase64Encode(s.name);
			newSite.brand = EncodeInt(s.brand);
			newSite.address = MyBase64Encode(s.address);
			newSite.city = MyBase64Encode(s.city);
			newSite.state = EncodeInt(s.state);
			newSite.postcode = EncodeInt(s.postcode);
			newSite.phone = MyBase64Encode(s.phone);
			// Values are truncated to whole millionths and XORed with a fixed key. DecryptSite
			// XORs with the same key, which undoes it, and then scales back down.
			newSite.lat = (int)(s.lat * 1000000) ^ 1567892511;
			newSite.lng = (int)(s.lng * 1000000) ^ 1865488044;
			newSite.flags = EncodeInt(s.flags);
			newSite.usertime = s.usertime;
			newSite.price = EncodeInt(s.price);
			newSite.priceTime = s.priceTime;
			newSite.nextPriceTime = s.nextPriceTime;
			
			return newSite;
		}

		/// <summary>
		/// Reverses EncryptSite in place. Id and the time fields are left alone because EncryptSite
		/// copied them unchanged.
		/// </summary>
		public static void DecryptSite(Site s)
		{
			s.name = MyBase64Decode(s.name);
			s.brand = DecodeInt(s.brand);
			s.address = MyBase64Decode(s.address);
			s.city = MyBase64Decode(s.city);
			s.state = DecodeInt(s.state);
			s.postcode = DecodeInt(s.postcode);
			s.phone = MyBase64Decode(s.phone);
			s.lat = ((int)s.lat ^ 1567892511) * 0.000001;
			s.lng = ((int)s.lng ^ 1865488044) * 0.000001;
			s.flags = DecodeInt(s.flags);
			s.price = DecodeInt(s.price);
		}

		public static string MyBase64Encode(string text)
		{
			if (text == null) return null;
			if (text == "") return "";
			char[] bytes = text.ToCharArray();

			if (toInt == null)
			{
				toInt = new int[128];
				for (int i = 0; i < ALPHABET.Length; i++)
				{
					toInt[ALPHABET[i]] = i;
				}
			}

			int length = bytes.Length;
			// Every group of up to three input characters becomes four output characters, so "ab"
			// (length 2) allocates (2+2)/3*4 = 4.
			char[] out1 = new char[(length + 2) / 3 * 4];
			int oPos = 0, iPos = 0;
			int sixBitMask = 0x3F;
			while (iPos < length)
			{
				// Each character is cut to its low 8 bits, and a short final group is filled with
				// zero bytes.
				byte n1 = (byte)bytes[iPos++];
				byte n2 = iPos < length ? (byte)bytes[iPos++] : (byte)0;
				byte n3 = iPos < length ? (byte)bytes[iPos++] : (byte)0;
				out1[oPos++] = ALPHABET[(n1 >> 2) & sixBitMask];
				out1[oPos++] = ALPHABET[((n1 << 4) | ((n2 & 0xFF) >> 4)) & sixBitMask];
				out1[oPos++] = ALPHABET[((n2 << 2) | ((n3 & 0xFF) >> 6)) & sixBitMask];
				out1[oPos++] = ALPHABET[n3 & sixBitMask];
			}

			// Output slots that come only from zero padding are overwritten with the footer: one
			// slot for length%3 == 2, two for length%3 == 1.
			switch (length % 3)
			{
				case 1:
					out1[--oPos] = FOOTER[0];
					out1[--oPos] = FOOTER[0];
					break;
				case 2:
					out1[--oPos] = FOOTER[0];
					break;
			}

			return new string(out1);
		}

		public static string MyBase64Decode(string s)
		{
			if (string.IsNullOrWhiteSpace(s)) return "";

			if (toInt == null)
			{
				toInt = new int[128];
				for (int i = 0; i < ALPHABET.Length; i++)
				{
					toInt[ALPHABET[i]] = i;
				}
			}

			// Counts the trailing footers so the padding can be left out of the decoded length.
			int footers = s.EndsWith(FOOTER + FOOTER) ? 2 : (s.EndsWith(FOOTER) ? 1 : 0);

			// Example: 8 characters ending in two footers decode to 8*3/4 - 2 = 4 characters.
			char[] out1 = new char[s.Length * 3 / 4 - footers];
			int byteMask = 0xFF;
			int oPos = 0;
			char[] chars = s.ToCharArray();

			for (int i = 0; i < s.Length; i += 4)
			{
				int n1 = toInt[chars[i]];
				int n2 = toInt[chars[i + 1]];

				out1[oPos++] = (char)(((n1 << 2) | (n2 >> 4)) & byteMask);
				// Stopping as soon as the output is full means footer characters are never looked
				// up in toInt.
				if (oPos >= out1.Length) break;

				int n3 = toInt[chars[i + 2]];
				out1[oPos++] = (char)(((n2 << 4) | (n3 >> 2)) & byteMask);
				if (oPos >= out1.Length) break;

				int n4 = toInt[chars[i + 3]];
				out1[oPos++] = (char)(((n3 << 6) | n4) & byteMask);
			}

			return new string(out1);
		}

		/// <summary>
		/// Example: 42 becomes 42000 + 123456 + noise, somewhere in 165456..166455. DecodeInt
		/// subtracts 123456, and integer division by 1000 drops the noise, giving 42 back.
		/// </summary>
		static int EncodeInt(int i)
		{
			return i * 1000 + 123456 + rnd.Next(1000);
		}

		static int DecodeInt(int i)
		{
			return (i - 123456) / 1000;
		}
		
	}
}
