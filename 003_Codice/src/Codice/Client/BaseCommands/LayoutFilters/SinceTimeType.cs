/*
 * Values count from 0 in order: OneWeekAgo 0, AGivenDate 5.
 */
namespace Codice.Client.BaseCommands.LayoutFilters
{
    public enum SinceTimeType
    {
        OneWeekAgo,
        FifteenDaysAgo,
        OneMonthAgo,
        ThreeMonthsAgo,
        OneYearAgo,
        AGivenDate
    }
}
