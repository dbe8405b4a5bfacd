/*
 * Turns a count of seconds since the Unix epoch into a UTC DateTime by adding them to a stored
 * epoch value.
 */
using System;

namespace Codice.Client.Common.Fs
{
    internal static class UnixDateConverter
    {
        internal static DateTime GetUtcDateTimeFromTime(long seconds)
        {
            return mUnixEpoch.AddSeconds(seconds);
        }

        readonly static DateTime mUnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
