/*
 * Turns a "since" choice into the local midnight at which a date range starts, and offers the
 * matching end-of-day bound. Relative choices count back from the given UTC now by days, months or
 * years before truncating to the day.
 */
namespace Codice.Client.BaseCommands.LayoutFilters
{
    public static class CalculateSinceTime
    {
        public static System.DateTime Calculate(SinceTimeType sinceTimeType, System.DateTime utcNow, System.DateTime givenDate)
        {
            switch (sinceTimeType)
            {
                case SinceTimeType.AGivenDate:
                    return AdjustToStartDate(givenDate);
                case SinceTimeType.OneWeekAgo:
                    return AdjustToStartDate(utcNow.AddDays(-7));
                case SinceTimeType.FifteenDaysAgo:
                    return AdjustToStartDate(utcNow.AddDays(-15));
                case SinceTimeType.OneMonthAgo:
                    return AdjustToStartDate(utcNow.AddMonths(-1));
                case SinceTimeType.ThreeMonthsAgo:
                    return AdjustToStartDate(utcNow.AddMonths(-3));
                case SinceTimeType.OneYearAgo:
                    return AdjustToStartDate(utcNow.AddYears(-1));
                default:
                    // An unlisted type returns DateTime.MinValue, which places no lower bound on
                    // the range.
                    return System.DateTime.MinValue;
            }
        }

        /// <summary>
        /// Keeps only the calendar date and stamps the result as Local whatever the input kind was;
        /// for example a UTC now of day 10 at 15:30 with OneWeekAgo gives day 3 at 00:00 Local.
        /// </summary>
        public static System.DateTime AdjustToStartDate(System.DateTime pickerDate)
        {
            return new System.DateTime(
                pickerDate.Year,
                pickerDate.Month,
                pickerDate.Day,
                0, 0, 0, System.DateTimeKind.Local);
        }

        public static System.DateTime AdjustToEndDate(System.DateTime pickerDate)
        {
            return new System.DateTime(
                pickerDate.Year,
                pickerDate.Month,
                pickerDate.Day,
                23, 59, 59, System.DateTimeKind.Local);
        }
    }
}
