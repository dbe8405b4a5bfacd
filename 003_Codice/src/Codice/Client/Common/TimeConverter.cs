/*
 * Renders a millisecond count as a whole number followed by a localized unit name for seconds,
 * minutes or hours. The count is cut down to seconds, GetSuitableUnit picks the unit from it, and
 * the enum value of that unit serves as the divisor in ConvertToSize.
 */
namespace Codice.Client.Common
{
    public static class TimeConverter
    {
        /// <summary>
        /// The argument is treated as milliseconds, and integer division drops the remainder. For
        /// example, 150000 gives 150 seconds, which selects Minutes, and 150/60 = 2 gives "2
        /// &lt;minutes&gt;".
        /// </summary>
        public static string ConvertToTimeString(long ticks)
        {
            // 1 second = 1000 milliseconds.
            long seconds = ticks / 1000;

            EnumTimeUnit unit = GetSuitableUnit(seconds);

            return string.Format(
                "{0} {1}",
                new object[]
                {
                    ConvertToSize(seconds, unit),
                    GetUnitString(unit)
                });
        }

        static long ConvertToSize(long seconds, EnumTimeUnit unit)
        {
            return seconds / (int)unit;
        }

        static string GetUnitString(EnumTimeUnit unit)
        {
            switch (unit)
            {
                case EnumTimeUnit.Seconds:
                    return ClientCommonLocalization.GetString(
                        ClientCommonLocalization.Name.Seconds);
                case EnumTimeUnit.Minutes:
                    return ClientCommonLocalization.GetString(
                        ClientCommonLocalization.Name.Minutes);
                case EnumTimeUnit.Hours:
                    return ClientCommonLocalization.GetString(
                        ClientCommonLocalization.Name.Hours);
            }

            // Only reached for a value outside the three enum members.
            return string.Empty;
        }

        static EnumTimeUnit GetSuitableUnit(long seconds)
        {
            if (seconds >= 0 && seconds < 60)
                return EnumTimeUnit.Seconds;

            if (seconds >= 60 && seconds < 3600)
                return EnumTimeUnit.Minutes;

            // Negative counts also land here, so -5 seconds becomes 0 hours.
            return EnumTimeUnit.Hours;
        }

        /// <summary>
        /// Each value is the number of seconds in one unit.
        /// </summary>
        enum EnumTimeUnit
        {
            Seconds = 1,
            Minutes = 60,
            Hours = 3600
        }
    }
}
