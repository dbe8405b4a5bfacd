using System;
using System.Runtime.InteropServices;

namespace Codice.Utils.Unix
{
    /// <summary>
    /// Reads the stat() struct where the C# port needs it, generically.
    /// Linux and Darwin expose the same file-type bits (UnixFileModes) but different
    /// struct layouts, so Mode/Size/times come from the right offsets.
    /// </summary>
    internal static class UnixStatBuffer
    {
        static readonly bool mbIsDarwin =
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        static readonly bool mbIsArm64 =
            RuntimeInformation.ProcessArchitecture == Architecture.Arm64;

        // Darwin's st_mode was a 16-bit mode_t; Linux kept 32 bits all through.
        static readonly int mModeOffset = GetModeOffset(mbIsDarwin, mbIsArm64);
        // Offsets follow the struct stat definitions of Linux and Darwin on 64-bit targets.
        static readonly int mSizeOffset = GetSizeOffset(mbIsDarwin);
        static readonly int mAccessTimeOffset = GetAccessTimeOffset(mbIsDarwin);
        static readonly int mWriteTimeOffset = GetWriteTimeOffset(mbIsDarwin);

        /// <summary>
        /// 512 bytes leaves room for struct stat on these targets, so libc writes stay inside the
        /// array.
        /// </summary>
        internal static byte[] Allocate()
        {
            return new byte[SIZE];
        }

        /// <summary>
        /// Darwin's mode_t is 16 bits, so only two bytes are read there. For example, 0x41ED is a
        /// directory with rwxr-xr-x.
        /// </summary>
        internal static int GetMode(byte[] buffer)
        {
            return mbIsDarwin
                ? BitConverter.ToUInt16(buffer, mModeOffset)
                : (int)BitConverter.ToUInt32(buffer, mModeOffset);
        }

        internal static long GetSize(byte[] buffer)
        {
            return BitConverter.ToInt64(buffer, mSizeOffset);
        }

        internal static long GetLastAccessTimeSeconds(byte[] buffer)
        {
            // First field of struct timespec is tv_sec (time_t), on every affected target.
            return BitConverter.ToInt64(buffer, mAccessTimeOffset);
        }

        internal static long GetLastWriteTimeSeconds(byte[] buffer)
        {
            return BitConverter.ToInt64(buffer, mWriteTimeOffset);
        }

        static int GetModeOffset(bool bIsDarwin, bool bIsArm64)
        {
            // Darwin: st_mode follows the 32-bit st_dev.
            if (bIsDarwin)
                return 4;

            // Linux x86_64: 64-bit st_dev, st_ino and st_nlink precede st_mode.
            // arm64: st_mode comes right after st_dev and st_ino.
            return bIsArm64 ? 0x10 : 0x18;
        }

        /// <summary>
        /// On Linux, 0x30 is six 8-byte slots before st_size. On Darwin, 0x60 is 0x20 plus four
        /// 16-byte timespecs.
        /// </summary>
        static int GetSizeOffset(bool bIsDarwin)
        {
            // Darwin: st_size follows the four 16-byte timespec fields
            // (atime at 0x20, mtime at 0x30, ctime, birthtime).
            if (bIsDarwin)
                return 0x60;

            // Linux (x86_64 and arm64): st_size at the same offset.
            return 0x30;
        }

        /// <summary>
        /// On Linux, st_atim sits at 0x48, after st_size at 0x30, st_blksize and st_blocks.
        /// </summary>
        static int GetAccessTimeOffset(bool bIsDarwin)
        {
            // Times as timespec structs (16 bytes each), just like mtime.
            return bIsDarwin ? 0x20 : 0x48;
        }

        /// <summary>
        /// On Linux, 0x48 + 16 = 0x58. On Darwin, 0x20 + 16 = 0x30.
        /// </summary>
        static int GetWriteTimeOffset(bool bIsDarwin)
        {
            // atime + 16 bytes (timespec) = next time... on Linux and Darwin alike.
            return bIsDarwin ? 0x30 : 0x58;
        }

        const int SIZE = 512;
    }
}
