/*
 * Size helpers for the I/O stats output, using 1 MB as 1024 × 1024 bytes.
 */
using System.Globalization;

namespace Codice.Client.BaseCommands
{
    public class IOStatsUtils
    {
        public static long ConvertToBytes(long sizeInMBytes)
        {
            return sizeInMBytes * 1024 * 1024;
        }

        public static long ConvertToMegaBytes(long sizeInBytes)
        {
            // Integer division truncates, so 1,572,864 bytes becomes 1.
            return sizeInBytes / 1024 / 1024;
        }

        /// <summary>
        /// Text that does not parse, or a negative value, gives an empty string. "2097152" gives
        /// "2.00 MB/sec.", since the N format uses two decimals and invariant culture.
        /// </summary>
        public static string ConvertToMBytesHumanReadable(string valueInBytes)
        {
            decimal value = decimal.MinusOne;
            if (!decimal.TryParse(valueInBytes, out value))
                return string.Empty;

            value = value / new decimal(1024) / new decimal(1024);
            if (value < decimal.Zero)
                return string.Empty;

            return string.Format("{0} MB/sec.",
                value.ToString("N", CultureInfo.InvariantCulture));
        }

        public IOStatsUtils()
        { }
    }
}
