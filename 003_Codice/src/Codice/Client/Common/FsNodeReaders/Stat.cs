/*
 * Mirrors a native stat structure for marshalling from the pointer that fts returns, so field
 * order, sizes and the pad0 padding must match that native layout exactly. Helpers decode the file
 * type from the Mode bits and turn the seconds fields into UTC times.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Codice.Client.Common.Fs;

namespace Codice.Client.Common.FsNodeReaders
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct Stat
    {
        internal int Dev;
        internal ulong Ino;
        internal ulong NLink;
        internal Mode Mode;
        internal uint Uid;
        internal uint Gid;
#pragma warning disable 169
        private readonly int pad0;
#pragma warning restore 169
        internal int RDev;

        internal long Size;
        internal ulong BlkSize;
        internal ulong Blocks;

        private readonly long _aTime;
        private readonly long _aTimeNanosec;
        private readonly long _mTime;
        private readonly long _mTimeNanosec;
        private readonly long _cTime;
        private readonly long _cTimeNanosec;

        /// <summary>
        /// Only the seconds fields are converted; the nanosecond fields are ignored, so sub-second
        /// precision is lost.
        /// </summary>
        internal DateTime ATimeUtc { get { return GetTime(_aTime); } }
        internal DateTime MTimeUtc { get { return GetTime(_mTime); } }
        internal DateTime CTimeUtc { get { return GetTime(_cTime); } }

        /// <summary>
        /// The type is a code within the masked type bits, not a set of independent flags, so IsDir
        /// compares the whole masked value; testing the directory bit alone would also match block
        /// devices and sockets, whose codes include that bit.
        /// </summary>
        internal bool IsDir()
        {
            return (Mode & ItemTypeFlag) == Mode.Directory;
        }

        internal bool IsBlockDevice()
        {
            return HasFlagEnabled(BlockDeviceFlag);
        }

        internal bool IsSymLink() 
            {
            return HasFlagEnabled(SymlinkFlag);
        }

        internal bool IsSocket()
        {
            return HasFlagEnabled(SocketFlag);
        }

        internal bool HasFlagEnabled(Mode targetFlag)
        {
            return (Mode & targetFlag) == targetFlag;
        }

        static DateTime GetTime(long seconds)
        {
            return UnixDateConverter.GetUtcDateTimeFromTime(seconds);
        }

        /// <summary>
        /// As in POSIX st_mode, a symbolic link is the character-device and regular-file bits
        /// together, a socket is the directory and regular-file bits, and a block device is the
        /// character-device and directory bits.
        /// </summary>
        static readonly Mode ItemTypeFlag = Mode.FIFO | Mode.CharDevice | Mode.Directory | Mode.File;
        static readonly Mode SymlinkFlag = Mode.CharDevice | Mode.File;
        static readonly Mode SocketFlag = Mode.Directory | Mode.File;
        static readonly Mode BlockDeviceFlag = Mode.CharDevice | Mode.Directory;
    }
}
