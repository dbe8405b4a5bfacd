/*
 * Provides the same P/Invoke bindings as the 32-bit Windows class, aimed at the native library
 * named zlib64. ZLib picks this class in 64-bit Windows processes.
 */
using System;
using System.Runtime.InteropServices;

using Codice.CM.Common.Zlib.Types;

namespace Codice.CM.Common.Zlib.Win
{
    public class ZLibWin64 : IZLibCompression
    {
        const string ZLIB_DLL = "zlib64";

        public string ZlibVersion()
        {
            // Takes the version through the pointer entry point and copies the native ANSI string
            // into managed memory.
            return Marshal.PtrToStringAnsi(zlibVersionPtr());
        }

        /// <summary>
        /// destLength is in-out: buffer capacity going in, compressed size coming out; the result
        /// is zlib's status code as ZLibError.
        /// </summary>
        public ZLibError Compress(byte[] dest, ref int destLength, byte[] source, int sourceLength)
        {
            return compress(dest, ref destLength, source, sourceLength);
        }

        public ZLibError Compress2(byte[] dest, ref int destLength, byte[] source, int sourceLength, ZLibCompressionLevel level)
        {
            return compress2(dest, ref destLength, source, sourceLength, level);
        }

        public ZLibError Uncompress(byte[] dest, ref int destLen, byte[] source, int sourceLen)
        {
            // On entry destLen must give the room available in dest; on success it holds the
            // decompressed length.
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
