/*
 * Converts whole seconds since the Unix epoch to a UTC DateTime; negative counts give times before
 * it.
 */
using System;

namespace Codice.Utils.Unix
{
    public static class UnixTime
    {
        public static DateTime ToDateTimeUtc(long secondsSinceEpoch)
        {
            return mEpoch.AddSeconds(secondsSinceEpoch);
        }

        static readonly DateTime mEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
