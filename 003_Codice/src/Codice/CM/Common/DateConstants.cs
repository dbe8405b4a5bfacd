/*
 * Turns relative date words such as "today", "this week", "3 days ago" or "daysago(3)" into a
 * DateTime. GetDateConstantTypeFromString first classifies the input by exact match against the
 * key fields, then by searching for the plural "ago" keys anywhere in the text.
 * TranlateDateConstant switches on that type and, for the numbered kinds, reads the count through
 * GetNumberOfDateConstant. The calendar-anchored kinds return midnight of today or of a period
 * start, while the "ago" kinds subtract from the current local time and so keep its time of day.
 */
using System;
using System.Globalization;

namespace Codice.CM.Common
{
    public static class DateConstants
    {
        public static DateTime TranlateDateConstant(string value)
        {
            DateConstantType dateConstantType = GetDateConstantTypeFromString(value);

            // Input that is not a recognised constant falls to the default branch and yields
            // today's date, so a caller that must tell the two apart has to check IsDateConstant
            // first.
            switch (dateConstantType)
            {
                case DateConstantType.today:
                    return GetTodayDate();
                case DateConstantType.yesterday:
                    return GetYesterdayDate();
                case DateConstantType.thisweek:
                    return GetFirstDayOfWeek();
                case DateConstantType.thismonth:
                    return GetFirstDayOfMonth();
                case DateConstantType.thisyear:
                    return GetFirstDayOfYear();
                case DateConstantType.onedayago:
                    return GetOneDayAgoDate();
                case DateConstantType.oneweekago:
                    return GetOneWeekAgoDate();
                case DateConstantType.onemonthago:
                    return GetOneMonthAgoDate();
                case DateConstantType.daysago:
                    // The numbered kinds parse their count from the same string; for example "2
                    // weeks ago" gives 2, and then a time fourteen days before now.
                    return GetNDaysAgoDate(GetNumberOfDateConstant(value));
                case DateConstantType.weeksago:
                    return GetNWeeksAgoDate(GetNumberOfDateConstant(value));
                case DateConstantType.monthsago:
                    return GetNMonthsAgoDate(GetNumberOfDateConstant(value));
                case DateConstantType.yearsago:
                    return GetNYearsAgoDate(GetNumberOfDateConstant(value));
                default:
                    return GetTodayDate();
            }
        }

        public static bool IsDateConstant(string value)
        {
            return GetDateConstantTypeFromString(value) != DateConstantType.nodateconstant;
        }

        /// <summary>
        /// Reads the count of a numbered constant. The spaced form takes the text up to and
        /// including the first space, so "3 days ago" gives "3 ", which Convert.ToInt32 parses to 3
        /// because trailing white space is allowed. The compact form takes what lies between the
        /// first "(" and the first ")", so "weeksago(2)" gives 2. Text with neither form returns 0.
        /// </summary>
        public static int GetNumberOfDateConstant(string line)
        {
            if (line.IndexOf(DAYSAGO_KEY2) > -1 ||
                line.IndexOf(WEEKSAGO_KEY2) > -1||
                line.IndexOf(MONTHSAGO_KEY2) > -1||
                line.IndexOf(YEARSAGO_KEY2) > -1)
            {
                int nIdx = line.IndexOf(" ");

                return Convert.ToInt32(line.Substring(0, nIdx + 1));
            }

            int nIdOpenParenthesis = line.IndexOf("(");
            int nIdCloseParenthesis = line.IndexOf(")");

            if (nIdOpenParenthesis != -1 && nIdCloseParenthesis != -1)
                return Convert.ToInt32(line.Substring(
                    nIdOpenParenthesis + 1, nIdCloseParenthesis - nIdOpenParenthesis - 1));

            return 0;
        }

        /// <summary>
        /// Matches the key anywhere in the line, so both "5 days ago" and "daysago(5)" qualify; the
        /// week, month and year checks below work the same way for their units.
        /// </summary>
        public static bool IsDaysAgoDateConstant(string line)
        {
            return line.IndexOf(DAYSAGO_KEY) > -1 || line.IndexOf(DAYSAGO_KEY2) > -1;
        }

        public static bool IsWeeksAgoDateConstant(string line)
        {
            return line.IndexOf(WEEKSAGO_KEY) > -1 || line.IndexOf(WEEKSAGO_KEY2) > -1;
        }

        public static bool IsMonthsAgoDateConstant(string line)
        {
            return line.IndexOf(MONTHSAGO_KEY) > -1 || line.IndexOf(MONTHSAGO_KEY2) > -1;
        }

        public static bool IsYearsAgoDateConstant(string line)
        {
            return line.IndexOf(YEARSAGO_KEY) > -1 || line.IndexOf(YEARSAGO_KEY2) > -1;
        }

        /// <summary>
        /// Exact matches are tried before the substring tests, so fixed phrases such as "one day
        /// ago" never reach the plural checks. Those checks then run in day, week, month, year
        /// order, and the first key found anywhere in the text wins. String equality here is
        /// case-sensitive, so "Today" is not a constant.
        /// </summary>
        static DateConstantType GetDateConstantTypeFromString(string line)
        {
            if (line == TODAY_KEY)
                return DateConstantType.today;
            if (line == YESTERDAY_KEY)
                return DateConstantType.yesterday;
            if (line == THISWEEK_KEY || line == THISWEEK_KEY2)
                return DateConstantType.thisweek;
            if (line == THISMONTH_KEY || line == THISMONTH_KEY2)
                return DateConstantType.thismonth;
            if (line == THISYEAR_KEY || line == THISYEAR_KEY2)
                return DateConstantType.thisyear;
            if (line == ONEDAYAGO_KEY|| line == ONEDAYAGO_KEY2)
                return DateConstantType.onedayago;
            if (line == ONEWEEKAGO_KEY || line == ONEWEEKAGO_KEY2)
                return DateConstantType.oneweekago;
            if (line == ONEMONTHAGO_KEY || line == ONEMONTHAGO_KEY2)
                return DateConstantType.onemonthago;
            if (IsDaysAgoDateConstant(line))
                return DateConstantType.daysago;
            if (IsWeeksAgoDateConstant(line))
                return DateConstantType.weeksago;
            if (IsMonthsAgoDateConstant(line))
                return DateConstantType.monthsago;
            if (IsYearsAgoDateConstant(line))
                return DateConstantType.yearsago;

            return DateConstantType.nodateconstant;
        }

        static DateTime GetTodayDate()
        {
            return DateTime.Today;
        }

        static DateTime GetYesterdayDate()
        {
            return DateTime.Today.AddDays(-1);
        }

        /// <summary>
        /// Steps back one day at a time from today until it reaches the culture's first weekday,
        /// taking at most six steps. For example, on a Thursday with Monday first it takes three
        /// steps to that Monday; on a Monday it returns today.
        /// </summary>
        static DateTime GetFirstDayOfWeek()
        {
            // The first weekday comes from the current culture, so the same call can give
            // different dates under different cultures.
            DayOfWeek dayFirstDayWeek = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;

            DateTime date = DateTime.Today;
            while (date.DayOfWeek != dayFirstDayWeek)
                date = date.AddDays(-1);

            return date;
        }

        static DateTime GetFirstDayOfMonth()
        {
            DateTime date = DateTime.Today;
            return new DateTime(date.Year, date.Month, 1);
        }

        static DateTime GetFirstDayOfYear()
        {
            return new DateTime(DateTime.Today.Year, 1, 1);
        }

        static DateTime GetOneDayAgoDate()
        {
            // Unlike GetYesterdayDate, this keeps the current time of day, giving a moment exactly
            // one day before now.
            return DateTime.Now.AddDays(-1);
        }

        static DateTime GetNDaysAgoDate(int n)
        {
            return DateTime.Now.AddDays(-n);
        }

        static DateTime GetOneWeekAgoDate()
        {
            return DateTime.Now.AddDays(-7);
        }

        static DateTime GetNWeeksAgoDate(int n)
        {
            return DateTime.Now.AddDays(-7*n);
        }

        static DateTime GetOneMonthAgoDate()
        {
            // AddMonths clamps to the last valid day, so from 31 March the result falls on the
            // last day of February.
            return DateTime.Now.AddMonths(-1);
        }

        static DateTime GetNMonthsAgoDate(int n)
        {
            return DateTime.Now.AddMonths(-n);
        }

        static DateTime GetNYearsAgoDate(int n)
        {
            return DateTime.Now.AddYears(-n);
        }

        /// <summary>
        /// nodateconstant marks input that matches no key, and it is the value IsDateConstant tests
        /// against.
        /// </summary>
        public enum DateConstantType : byte
        {
            today,
            yesterday,
            thisweek,
            thismonth,
            thisyear,
            onedayago,
            oneweekago,
            onemonthago,
            daysago,
            weeksago,
            monthsago,
            yearsago,
            nodateconstant,
        }

        /// <summary>
        /// Input is compared to these strings for the exact kinds, and the plural ago keys are
        /// searched for as substrings. The fields are writable, so assigning one changes what every
        /// later call recognises.
        /// </summary>
        public static string TODAY_KEY = "today";
        public static string YESTERDAY_KEY = "yesterday";
        public static string THISWEEK_KEY = "thisweek";
        public static string THISWEEK_KEY2 = "this week";
        public static string THISMONTH_KEY = "thismonth";
        public static string THISMONTH_KEY2 = "this month";
        public static string THISYEAR_KEY = "thisyear";
        public static string THISYEAR_KEY2 = "this year";
        public static string ONEDAYAGO_KEY = "onedayago";
        public static string ONEDAYAGO_KEY2 = "one day ago";
        public static string ONEWEEKAGO_KEY = "oneweekago";
        public static string ONEWEEKAGO_KEY2 = "one week ago";
        public static string ONEMONTHAGO_KEY = "onemonthago";
        public static string ONEMONTHAGO_KEY2 = "one month ago";
        public static string DAYSAGO_KEY = "daysago";
        public static string DAYSAGO_KEY2 = "days ago";
        public static string WEEKSAGO_KEY = "weeksago";
        public static string WEEKSAGO_KEY2 = "weeks ago";
        public static string MONTHSAGO_KEY = "monthsago";
        public static string MONTHSAGO_KEY2 = "months ago";
        public static string YEARSAGO_KEY = "yearsago";
        public static string YEARSAGO_KEY2 = "years ago";
    }
}
