/*
 * Turns the age of a past DateTime, measured against a reference moment, into a short localized
 * "time ago" phrase. The one-argument overloads use DateTime.Now as the reference and pass it to
 * the two-argument versions. GetLongTimeAgoString expresses ages that round to 30 days or more as
 * whole years or months, and hands younger ages to GetTimeAgoString. GetTimeAgoString steps down
 * from days to hours, minutes and seconds, and returns a short date once the age passes 30 days.
 * GetTimeAgoTooltip formats the raw date with a caller-given format string.
 */
using System;
using System.Runtime.CompilerServices;

namespace Codice.Client.Common
{
    public class Time
    {
        /// <summary>
        /// Gets a time string where the reference is DateTime.Now.
        /// </summary>
        public static string GetTimeAgoString(DateTime startingAt)
        {
            return GetTimeAgoString(startingAt, DateTime.Now);
        }

        public static string GetLongTimeAgoString(DateTime startingAt)
        {
            return GetLongTimeAgoString(startingAt, DateTime.Now);
        }

        public static string GetLongTimeAgoString(
            DateTime startingAt,
            DateTime now)
        {
            TimeSpan age = now - startingAt;
            // Math.Round uses banker's rounding by default, so 29.5 days becomes 30 and goes down
            // the long path below.
            double numDays = Math.Round(age.TotalDays);

            if (numDays < 30)
                return GetTimeAgoString(startingAt, now);

            // Rounding makes the year phrase start early: 200 days gives 200/365 = 0.55, which
            // rounds to 1 and returns the one-year phrase.
            double numYears = Math.Round(age.TotalDays / 365);

            if (numYears == 1)
                return ClientCommonLocalization.GetString(ClientCommonLocalization.Name.OneYearAgo);

            if (numYears > 1)
                return string.Format(
                    ClientCommonLocalization.GetString(
                        ClientCommonLocalization.Name.YearsAgo), numYears);

            // Only reached when the age rounds to 0 years, under about half a year. For example,
            // 100 days gives 3.33, so the result is 3 months, while 40 days rounds to 1 month.
            double numMonths = Math.Round(age.TotalDays / 30);

            if (numMonths == 1)
                return ClientCommonLocalization.GetString(
                    ClientCommonLocalization.Name.OneMonthAgo);

            return string.Format(
                ClientCommonLocalization.GetString(
                    ClientCommonLocalization.Name.MonthsAgo), numMonths);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTimeAgoString(DateTime startingAt, DateTime now)
        {
            TimeSpan age = now - startingAt;
            // A startingAt in the future gives a negative age, which fails every check below and
            // ends at the JustNow phrase.
            double numDays = Math.Round(age.TotalDays);

            if (numDays > 30)
                return startingAt.ToShortDateString();

            // Exactly 30 rounded days is not above 30, so it still reads as "30 days" rather than
            // a date.
            if (numDays > 1)
                return string.Format(
                    ClientCommonLocalization.GetString(
                        ClientCommonLocalization.Name.DaysAgo), numDays);
            if (numDays == 1)
                return ClientCommonLocalization.GetString(
                    ClientCommonLocalization.Name.OneDayAgo);

            // Each unit is rounded before it is compared, so the larger unit wins from the
            // half-way point. For example, 13 hours rounds to 1 day and 36 minutes rounds to 1
            // hour.
            double numHours = Math.Round(age.TotalHours);
            if (numHours > 1)
                return string.Format(
                    ClientCommonLocalization.GetString(
                        ClientCommonLocalization.Name.HoursAgo), numHours);
            if (numHours == 1)
                return ClientCommonLocalization.GetString(
                    ClientCommonLocalization.Name.OneHourAgo);

            double numMinutes = Math.Round(age.TotalMinutes);
            if (numMinutes > 1)
                return string.Format(
                    ClientCommonLocalization.GetString(
                        ClientCommonLocalization.Name.MinutesAgo), numMinutes);
            if (numMinutes == 1)
                return ClientCommonLocalization.GetString(
                    ClientCommonLocalization.Name.OneMinuteAgo);

            double numSeconds = Math.Round(age.TotalSeconds);
            // Ages that round to 0 minutes but are above 10 seconds get the seconds phrase. Under
            // banker's rounding, 30 seconds rounds to 0 minutes, so it lands here while 31 seconds
            // rounds to 1 minute. Anything up to 10 seconds reads as just now.
            if (numSeconds > 10)
                return string.Format(
                    ClientCommonLocalization.GetString(
                        ClientCommonLocalization.Name.SecondsAgo), numSeconds);

            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.JustNow);
        }

        /// <summary>
        /// Creates a string that can be used as a time tooltip, where the times are
        ///   left untouched.
        /// </summary>
        /// <param name="dateFormat">See DateTime.ToString() formats</param>
        public static string GetTimeAgoTooltip(
            DateTime startingAt,
            string dateFormat)
        {
            // The inner Format doubles the braces to build a composite format. For example,
            // "yyyy-MM-dd" becomes "{0:yyyy-MM-dd}", which is then applied to startingAt.
            return string.Format(
                string.Format("{{0:{0}}}", dateFormat), startingAt);
        }
    }
}
