/*
 * Static entry point for zlib compression. It forwards every call to one platform-specific
 * IZLibCompression, which is created on first use and cached in mInstance.
 */
using Codice.CM.Common.Zlib.Types;
using Codice.CM.Common.Zlib.Unix;
using Codice.CM.Common.Zlib.Win;

using Codice.Utils;

namespace Codice.CM.Common.Zlib
{
    public static class ZLib
    {
        public static string GetZLibVersion()
        {
            return GetZlibInstance().ZlibVersion();
        }

        public static ZLibError Compress(byte[] dest, ref int destLength, byte[] source, int sourceLength)
        {
            return GetZlibInstance().Compress(dest, ref destLength, source, sourceLength);
        }

        public static ZLibError CompressWithLevel(byte[] dest, ref int destLength, byte[] source, int sourceLength, ZLibCompressionLevel level)
        {
            return GetZlibInstance().Compress2(dest, ref destLength, source, sourceLength, level);
        }

        public static ZLibError Uncompress(byte[] dest, ref int destLen, byte[] source, int sourceLen)
        {
            return GetZlibInstance().Uncompress(dest, ref destLen, source, sourceLen);
        }

        /// <summary>
        /// Selection order: macOS gets ZLibUnix, any other non-Windows platform gets ZLibLinux, and
        /// Windows picks by pointer size. macOS is tested first, so it never reaches the Linux
        /// branch.
        /// </summary>
        static IZLibCompression GetZlibInstance()
        {
            if (mInstance != null)
                return mInstance;

            if (PlatformIdentifier.IsMac())
            {
                mInstance = new ZLibUnix();
                return mInstance;
            }
            if (!PlatformIdentifier.IsWindows())
            {
                mInstance = new ZLibLinux();
                return mInstance;
            }
            if (!Is64BitProcess())
            {
                mInstance = new ZLibWin32();
                return mInstance;
            }
            mInstance = new ZLibWin64();
            return mInstance;
        }

        static bool Is64BitProcess()
        {
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, whatever the bitness of
            // the operating system.
            return System.IntPtr.Size == 8;
        }

        /// <summary>
        /// Null until the first call; afterwards it is reused for the life of the process.
        /// </summary>
        static IZLibCompression mInstance;
    }
}
