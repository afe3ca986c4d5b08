/*
 * Converts between DateTime and a compact timestamp counting seconds from 2000-01-01 00:00:00,
 * with LocalTime as the go-between; LocalTime stores the year as an offset from 2000. Encoding
 * turns the date into a day number and adds the time of day. Decoding splits off seconds, minutes
 * and hours by division, then walks four-year blocks, years and months to rebuild the date. Every
 * year divisible by four is treated as a leap year.
 */
using System;

namespace Bat1.Utils
{
    public class LocalTime
    {
        public byte Sec { get; set; }
        public byte Min { get; set; }
        public byte Hour { get; set; }
        public byte Day { get; set; }
        public byte Month { get; set; }
        public byte Year { get; set; }

        /// <summary>
        /// A null LocalTime becomes 2000-01-01, day 0 of the timestamp scale; fields that form no
        /// real date, such as Month 0, make the DateTime constructor throw.
        /// </summary>
        public static implicit operator DateTime(LocalTime t)
        {
            if(t != null)
            return new DateTime(2000 + t.Year, t.Month, t.Day, t.Hour, t.Min, t.Sec);
            else return new DateTime(2000, 1, 1);
        }

        /// <summary>
        /// Drops milliseconds and the DateTime kind, and keeps only the year offset from 2000 in a
        /// byte.
        /// </summary>
        public static implicit operator LocalTime(DateTime t)
        {
            return new LocalTime() { Year = (byte)(t.Year - 2000), Month = (byte)t.Month, Day = (byte)t.Day, Hour = (byte)t.Hour, Min = (byte)t.Minute, Sec = (byte)t.Second };
        }

        public static DateTime ToDateTime(LocalTime t)
        {
            return (DateTime)t;
        }

        public static LocalTime ToLocalTime(DateTime t)
        {
            return (LocalTime)t;
        }
    }

    public static class LocalTimeExtensions
    {
        private const int DT_SEC = 1;
        private const int DT_MIN = 60;
        private const int DT_HOUR = 3600;
        private const int DT_DAY = 86400;
        private const int FOUR_YEAR_DAYS = (365 * 4 + 1);

        public static DateTime ConvertTimestamp(this UInt32 self)
        {
            return DtDecode((int)self);
        }
        public static DateTime ConvertTimestamp(this int self)
        {
            return DtDecode(self);
        }

        /// <summary>
        /// Example: 2000-01-02 03:04:05 is day 1, so the result is 86400 + 3*3600 + 4*60 + 5 =
        /// 97445.
        /// </summary>
        public static int EncodeToTimestamp(this DateTime self)
        {
            // self converts implicitly to LocalTime here.
            return DtEncode(self);
        }

        private static int DtEncode(LocalTime Local)
        {
            return ComposeDateTime(EncodeDate(Local.Year, Local.Month, Local.Day), Local);
        }

        private static LocalTime DtDecode(int Timestamp)
        {
            LocalTime Local = new LocalTime();
            ushort date = DecomposeTime(Timestamp, ref Local);
            DecodeDate(date, out var year, out var month, out var day);
            Local.Year = year;
            Local.Month = month;
            Local.Day = day;

            return Local;
        }

        private static ushort EncodeDate(byte Year, byte Month, byte Day)
        {
            // Counts leap days from 2000 up to and including this year, then drops this year's
            // leap day if February 29 is not yet past. Example: 2000-03-01 gives N4Y 1, Day 0 and
            // YearDay 59, so day number 60.
            int N4Y = (Year + 4) / 4;

            if (IsLeapYear(Year) && (Month < 3))
                N4Y--;

            Day--;

            return (ushort)(N4Y + Day + Year * 365 + YearDay(Month));
        }

        private static bool IsLeapYear(byte y)
        { return (y & 3) == 0; }

        private static int ComposeDateTime(ushort Date, LocalTime Time)
        {
            return Time.Sec + Time.Min * DT_MIN + Time.Hour * DT_HOUR + Date * DT_DAY;
        }


        /// <summary>
        /// Example: 3661 gives Sec 1, Min 1, Hour 1 and day 0; DT_MIN serves as the divisor for
        /// both seconds and minutes since both are base 60.
        /// </summary>
        private static ushort DecomposeTime(int Timestamp, ref LocalTime Time)
        {
            Time.Sec = (byte)(Timestamp % DT_MIN);
            Timestamp = Timestamp / DT_MIN;
            Time.Min = (byte)(Timestamp % DT_MIN);
            Timestamp = Timestamp / DT_MIN;
            Time.Hour = (byte)(Timestamp % 24);
            Timestamp = Timestamp / 24;

            return (ushort)Timestamp;
        }

        private static void DecodeDate(ushort Date, out byte Year, out byte Month, out byte Day)
        {
            // Whole 1461-day blocks, each starting on a leap year, are taken first; single years
            // are then subtracted from the remainder.
            var n = (byte)(Date / (FOUR_YEAR_DAYS));
            int p = Date % (FOUR_YEAR_DAYS); byte y, m;
            y = (byte)(n * 4);
            while (true)
            {
                var dPerY = IsLeapYear(y) ? 366 : 365;
                if (p < dPerY) break;
                y++; p -= dPerY;
            }
            Year = y;
            int d = ++p;
            // Day 60 of a leap year is February 29, and later days shift down by one so the
            // non-leap month table fits. Example: day number 60 gives d 61, shifted to 60, then 60
            // - 31 = 29, which exceeds February's 28, giving March 1.
            if (IsLeapYear(y))
            {
                if (d > 60) d--;
                else if (d == 60) { Day = 29; Month = 2; return; }
            }

            m = 1;
            while (true)
            {
                var mDays = MonthDay(m);
                if (mDays >= d) break;
                d -= mDays; m++;
            }
            Month = m;
            Day = (byte)d;
        }

        /// <summary>
        /// Non-leap month lengths; DecodeDate handles the leap February. Indexed by m - 1, so m
        /// must be 1–12.
        /// </summary>
        private static readonly byte[] _MDay = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };

        private static byte MonthDay(byte m)
        { return _MDay[m - 1]; }

        /// <summary>
        /// Days before each month in a non-leap year; EncodeDate adds the leap day through N4Y.
        /// </summary>
        private static readonly ushort[] _YDay = { 0, 31, 59, 90, 120, 151, 181, 212, 243, 273, 304, 334 };

        private static ushort YearDay(byte m)
        { return _YDay[m - 1]; }
    }
}
