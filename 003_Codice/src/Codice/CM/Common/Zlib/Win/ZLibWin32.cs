/*
 * Binds the IZLibCompression operations through P/Invoke to the native zlib library loaded under
 * the name zlib. Each method passes its call straight through.
 */
using System;
using System.Runtime.InteropServices;

using Codice.CM.Common.Zlib.Types;

namespace Codice.CM.Common.Zlib.Win
{
    public class ZLibWin32 : IZLibCompression
    {
        const string ZLIB_DLL = "zlib";

        /// <summary>
        /// Reads the version through an IntPtr entry point and copies the ANSI text into a managed
        /// string with PtrToStringAnsi.
        /// </summary>
        public string ZlibVersion()
        {
            return Marshal.PtrToStringAnsi(zlibVersionPtr());
        }

        /// <summary>
        /// As in zlib, destLength carries the capacity of dest in and the number of written bytes
        /// out; the native return code comes back as ZLibError.
        /// </summary>
        public ZLibError Compress(byte[] dest, ref int destLength, byte[] source, int sourceLength)
        {
            return compress(dest, ref destLength, source, sourceLength);
        }

        /// <summary>
        /// Same as Compress, with an explicit level passed through to compress2.
        /// </summary>
        public ZLibError Compress2(byte[] dest, ref int destLength, byte[] source, int sourceLength, ZLibCompressionLevel level)
        {
            return compress2(dest, ref destLength, source, sourceLength, level);
        }

        /// <summary>
        /// destLen must hold the capacity of dest on entry; zlib reports an error code rather than
        /// growing the buffer.
        /// </summary>
        public ZLibError Uncompress(byte[] dest, ref int destLen, byte[] source, int sourceLen)
        {
            return uncompress(dest, ref destLen, source, sourceLen);
        }

        [DllImport(ZLIB_DLL)]
        static extern string zlibVersion();

        [DllImport(ZLIB_DLL, EntryPoint = "zlibVersion")]
        static extern IntPtr zlibVersionPtr();

        [DllImport(ZLIB_DLL)]
        static extern ZLibError compress(byte[] dest, ref int destLength, byte[] source, int sourceLength);

        [DllImport(ZLIB_DLL)]
        static extern ZLibError compress2(byte[] dest, ref int destLength, byte[] source, int sourceLength, ZLibCompressionLevel level);

        [DllImport(ZLIB_DLL)]
        static extern ZLibError uncompress(byte[] dest, ref int destLen, byte[] source, int sourceLen);
    }
}
