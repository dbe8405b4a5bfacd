/*
 * Captures a file's last write time in UTC ticks and its size as an immutable value with value
 * equality and hashing.
 */
using System;
using System.IO;

namespace Codice.Client.Common
{
    public class FileStamp : IEquatable<FileStamp>
    {
        public readonly long TimeTicks;
        public readonly long Size;

        public FileStamp()
            : this(DateTime.MinValue.Ticks, 0)
        {
        }

        /// <summary>
        /// A missing file leaves both fields at 0, and DateTime.MinValue.Ticks is also 0, so a
        /// stamp of a nonexistent file equals new FileStamp().
        /// </summary>
        public FileStamp(string file) {
            FileInfo fInfo = new FileInfo(file);

            if (!fInfo.Exists) return;

            TimeTicks = fInfo.LastWriteTimeUtc.Ticks;
            Size = fInfo.Length;
        }

        public FileStamp(long lastWriteTimeTicks, long size) {
            TimeTicks = lastWriteTimeTicks;
            Size = size;
        }

        public override int GetHashCode()
        {
            // 33 is used as it generates a better distribution than
            // the usual multiplication "* 17" used in boost combine_hash.

            return (33 * TimeTicks.GetHashCode()) ^ Size.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Null and objects of other types are never equal to a stamp.
            if (!(obj is FileStamp)) return false;

            FileStamp fileStamp = obj as FileStamp;
            return Equals(fileStamp);
        }

        /// <summary>
        /// Equal only when both size and ticks match; ToString renders the same pair as
        /// "ticks/size".
        /// </summary>
        public bool Equals(FileStamp stamp)
        {
            if (stamp == null) return false;

            return stamp.Size == Size && stamp.TimeTicks.Equals(TimeTicks);
        }

        public override string ToString() {
            return string.Format("{0}/{1}", TimeTicks, Size);
        }
    }
}
