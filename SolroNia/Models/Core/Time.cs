using System;

namespace SolroNia.Models.Core
{
	/// <summary>
	/// Time helpers built on whole seconds since 1970, kept both in UTC and shifted to local time.
	/// Days are packed as year*10000 + month*100 + day, and the GetDay methods split them apart
	/// again. The local-to-UTC offset is computed once and cached.
	/// </summary>
	public static class Time
	{
		/// <summary>
		/// The value -1 means the offset has not been computed yet.
		/// </summary>
		static int timeZone = -1;

		public static readonly string[] Months = System.Globalization.DateTimeFormatInfo.CurrentInfo.AbbreviatedMonthNames;

		public static int NowDay
		{
			get { return DateToDay(LocalTimeNow()); }
		}

		public static int DateToDay(long time)
		{
			// time is in seconds and each second is 10,000,000 ticks. The result is packed as
			// year*10000 + month*100 + day.
			DateTime dateTime = new System.DateTime(1970, 1, 1);
			dateTime = dateTime.AddTicks(time * 10000000);
			return dateTime.Day + dateTime.Month * 100 + dateTime.Year * 10000;
		}

		public static int TimeZoneOffset
		{
			get
			{
				DateTime n = System.DateTime.Now;
				// Recomputed on every read, unlike the cached TimeZoneDifference.
				return (int)((n.Ticks - n.ToUniversalTime().Ticks) / 10000000);
			}
		}

		public static int Day(int day, int month, int year)
		{
			return day + month * 100 + year * 10000;
		}

		public static string DayToString(int day)
		{
			if (day == 0) return "";

			// Each part is clamped, so even a malformed value cannot index past the month names.
			// Zero is treated as no day and gives an empty string.
			return MathEx.Clamp(GetDayDay(day), 1, 31) + " " + Months[MathEx.Clamp(GetDayMonth(day), 1, 12) - 1] + " " + GetDayYear(day);
		}

		/// <summary>
		/// Returns number of seconds since January 1 1970. Time adjusted to timezone.
		/// </summary>
		/// <returns>Local time</returns>
		public static int LocalTimeNow()
		{
			// 62135596800 is the number of seconds between DateTime's year-1 origin and 1970.
			return (int)(DateTime.Now.Ticks / 10000000 - 62135596800);
		}

		/// <summary>
		/// Returns number of seconds since January 1 1970. GMT or UTC.
		/// </summary>
		/// <returns>GMT Time</returns>
		public static int UtcNow()
		{
			return (int)(DateTime.UtcNow.Ticks / 10000000 - 62135596800);
		}

		/// <summary>
		/// Returns number of milli seconds since January 1 1970. GMT or UTC.
		/// </summary>
		/// <returns>GMT Time</returns>
		public static long UtcNowMilli()
		{
			return DateTime.UtcNow.Ticks / 10000 - 62135596800000;
		}

		public static int midnight
		{
			// Today's local midnight, converted to UTC seconds by subtracting the cached offset.
			get { return (int)(DateTime.Today.Ticks / 10000000 - 62135596800 - TimeZoneDifference()); }
		}

		public static int GetDayFromTimeUTC(int time)
		{
			DateTime date = new DateTime(1970, 1, 1);
			// Adding the offset turns UTC seconds into local time before the date is packed.
			date = date.AddTicks((time + TimeZoneDifference()) * 10000000L);
			return date.Year * 10000 + date.Month * 100 + date.Day;
		}

		public static int TimeZoneDifference()
		{
			if (timeZone == -1) timeZone = LocalTimeNow() - UtcNow();
			return timeZone;
		}

		public static int GetDayDay(int day)
		{
			return day % 100;
		}

		public static int GetDayMonth(int day)
		{
			return (day / 100) % 100;
		}

		public static int GetDayYear(int day)
		{
			return day / 10000;
		}

	}
}
