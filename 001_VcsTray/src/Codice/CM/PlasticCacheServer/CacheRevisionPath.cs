/*
 * Maps a revision id and segment to the path of its cached file, and parses such paths back. The
 * id is written as upper-case hex with at least two digits, and the file sits in a folder named
 * after the first two of those digits. A non-negative segment is appended after a dash. For
 * example, revision 0x1A2B with segment 3 in repository folder R gives R/1A/1A2B-3, and segment -1
 * gives R/1A/1A2B.
 */
using System;
using System.Globalization;
using System.IO;

namespace Codice.CM.PlasticCacheServer
{
    public static class CacheRevisionPath
    {
        internal static string GetFullPathToRead(
            string repFolder,
            long revId,
            long segment)
        {
            return GetFullPath(repFolder, revId, segment, false);
        }

        /// <summary>
        /// Only the write path creates the revision folder; reads never create folders.
        /// </summary>
        public static string GetFullPathToWrite(
            string repFolder,
            long revId,
            long segment)
        {
            return GetFullPath(repFolder, revId, segment, true);
        }

        internal static string GetRevisionHexId(long revId)
        {
            // X2 pads small ids, so revision 5 becomes 05 and still has the two characters
            // GetFolderName needs.
            return revId.ToString("X2", CultureInfo.InvariantCulture);
        }

        internal static string GetFolderName(ReadOnlySpan<char> revHexId)
        {
            return revHexId.Slice(0, 2).ToString();
        }

        internal static string GetFolderPath(string repFolder, string revFolderName)
        {
            return Path.Combine(repFolder, revFolderName);
        }

        internal static ReadOnlySpan<char> GetRevisionHexIdFromPath(ReadOnlySpan<char> revPath)
        {
            ReadOnlySpan<char> fileName = Path.GetFileName(revPath);

            // Anything after the first dash is the segment and is dropped here, so 1A2B-3 yields
            // 1A2B.
            int index = fileName.IndexOf('-');

            return index < 0 ? fileName : fileName.Slice(0, index);
        }


        internal static long GetRevisionIdFromPath(ReadOnlySpan<char> revPath)
        {
            ReadOnlySpan<char> hexId = GetRevisionHexIdFromPath(revPath);

            // Throws on a name that is not hex, unlike RevIdAndSegmentFromString.TryGet, which
            // returns false.
            return long.Parse(hexId, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        internal static string GetFileName(string revHexId, long segment)
        {
            return segment < 0 ? revHexId : $"{revHexId}-{segment}";
        }

        static string GetFullPath(
            string repFolder,
            long revId,
            long segment,
            bool bEnsureRevisionFolderExists)
        {
            ReadOnlySpan<char> revHexId = GetRevisionHexId(revId);
            string revFolderPath = GetFolderPath(repFolder, GetFolderName(revHexId));

            if (bEnsureRevisionFolderExists && !Directory.Exists(revFolderPath))
                Directory.CreateDirectory(revFolderPath);

            return Path.Combine(revFolderPath, GetFileName(revHexId.ToString(), segment));
        }
    }
}
