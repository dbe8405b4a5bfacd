/*
 * Snapshot of a local file's UTC timestamp, size and hash, exposed through read-only properties. A
 * nested Testing class can overwrite the private fields, and a cloner builds a new instance from
 * the same three values.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public class FileLocalInfo
    {
        public DateTime UtcTimestamp { get { return mUtcTimestamp; } }
        public long Size { get { return mSize; } }
        public HashInfo Hash { get { return mHash; } }

        long mSize = -1;
        DateTime mUtcTimestamp;
        HashInfo mHash;

        public FileLocalInfo(DateTime utcTimestamp, long size, HashInfo hash)
        {
            mUtcTimestamp = utcTimestamp;
            mSize = size;
            mHash = hash;
        }

        /// <summary>
        /// As a nested class, Testing can write the private fields directly, while outside code
        /// sees only the read-only properties.
        /// </summary>
        public static class Testing
        {
            public static void UpdateTimestamp(Client.Commands.FileLocalInfo localInfo, DateTime timestamp)
            {
                localInfo.mUtcTimestamp = timestamp;
            }

            public static void UpdateSize(Client.Commands.FileLocalInfo localInfo, long size)
            {
                localInfo.mSize = size;
            }

            public static void UpdateHash(Client.Commands.FileLocalInfo localInfo, HashInfo hash)
            {
                localInfo.mHash = hash;
            }
        }
    }

    public static class FileLocalInfoCloner
    {
        /// <summary>
        /// A null input gives null. Otherwise the new instance gets the same timestamp, size and
        /// Hash value as the source.
        /// </summary>
        public static FileLocalInfo Clone(FileLocalInfo localInfo)
        {
            if (localInfo == null)
                return null;

            return new FileLocalInfo(
                localInfo.UtcTimestamp,
                localInfo.Size,
                localInfo.Hash);
        }
    }
}
