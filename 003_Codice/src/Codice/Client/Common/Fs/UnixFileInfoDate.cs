/*
 * Gets a Unix file entry's last modification time in UTC from its stat st_mtime field.
 */
using System;
using Mono.Unix;

namespace Codice.Client.Common.Fs
{
    public static class UnixFileInfoDate
    {
        public static DateTime GetLastWriteTimeUtc(
            UnixFileSystemInfo entry)
        {
            return UnixDateConverter.GetUtcDateTimeFromTime(
                entry.ToStat().st_mtime);
        }
    }
}
