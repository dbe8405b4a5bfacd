/*
 * Parses a cache file name such as 1A2B-3 into a hex revision id and a decimal segment, returning
 * segment -1 when there is no dash, matching how CacheRevisionPath writes names.
 */
using System;
using System.Globalization;

namespace Codice.CM.PlasticCacheServer
{
    public static class RevIdAndSegmentFromString
    {
        public static bool TryGet(
            ReadOnlySpan<char> input,
            out uint revId, out long segment)
        {
            revId = 0;
            segment = 0;

            int index = input.IndexOf('-');
            ReadOnlySpan<char> strRevId = index < 0 ? input : input.Slice(0, index);

            if (!uint.TryParse(strRevId, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out revId))
            {
                return false;
            }

            if (index < 0)
            {
                segment = -1;
                return true;
            }

            ReadOnlySpan<char> str = input;
            // The text after the dash must be a whole decimal number, so 1A2B-3.<guid>.tmp fails.
            return long.TryParse(str[(index + 1)..str.Length], out segment);
        }
    }
}
