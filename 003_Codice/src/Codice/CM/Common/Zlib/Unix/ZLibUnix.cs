/*
 * Calls the platform zlib through P/Invoke under the short library name "z", which the runtime
 * resolves using the platform's usual library naming. It implements IZLibCompression. Each public
 * method chooses long or int length parameters by process bitness. The caller's int length is
 * widened or copied, passed by reference so zlib can replace the capacity with the produced size,
 * and written back. zlib's status code is returned unchanged.
 */
using System;
using System.Runtime.InteropServices;

using Codice.CM.Common.Zlib.Types;

namespace Codice.CM.Common.Zlib.Unix
{
    public class ZLibUnix : IZLibCompression
    {
        [DllImport("z", EntryPoint = "zlibVersion")]
        private static extern IntPtr zlibVersion();

        [DllImport("z", EntryPoint = "compress")]
        private static extern ZLibError compress(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength);

        [DllImport("z", EntryPoint = "compress2")]
        private static extern ZLibError compress2(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength,
            ZLibCompressionLevel level);

        /// <summary>
        /// These use the same native entry points as the int bindings, with lengths declared as
        /// long for 64-bit processes, where C unsigned long is 64 bits on Unix.
        /// </summary>
        [DllImport("z", EntryPoint = "compress")]
        private static extern ZLibError compress64(
            byte[] dest,
            ref long destLength,
            byte[] source,
            long sourceLength);

        [DllImport("z", EntryPoint = "compress2")]
        private static extern ZLibError compress2_64(
            byte[] dest,
            ref long destLength,
            byte[] source,
            long sourceLength,
            ZLibCompressionLevel level);

        /// <summary>
        /// The uncompress bindings are likewise split by the width of their length parameters.
        /// </summary>
        [DllImport("z", EntryPoint = "uncompress")]
        private static extern ZLibError uncompress64(
            byte[] dest,
            ref long destLen,
            byte[] source,
            long sourceLen);

        [DllImport("z", EntryPoint = "uncompress")]
        private static extern ZLibError uncompress32(
            byte[] dest,
            ref int destLen,
            byte[] source,
            int sourceLen);

        /// <summary>
        /// Copies the version C string owned by zlib; nothing is freed here.
        /// </summary>
        public string ZlibVersion()
        {
            return Marshal.PtrToStringAnsi(zlibVersion());
        }

        public ZLibError Compress(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength)
        {
            // The 64-bit path runs first, so the int copy below is made only for 32-bit processes.
            if (use_64bit_signature)
            {
                // On entry this is dest's capacity; after the call it is the number of compressed
                // bytes.
                long destinationLength64 = destLength;

                ZLibError result64 = compress64(dest, ref destinationLength64, source, sourceLength);

                // The narrowing cast keeps the value, because zlib never reports more bytes than
                // the capacity it received, which fits in an int.
                destLength = (int)destinationLength64;
                return result64;
            }

            int destinationLength = destLength;

            ZLibError result = compress(dest, ref destinationLength, source, sourceLength);

            destLength = destinationLength;
            return result;
        }

        /// <summary>
        /// Works the same way as Compress, adding the compression level for compress2.
        /// </summary>
        public ZLibError Compress2(
           byte[] dest,
           ref int destLength,
           byte[] source,
           int sourceLength,
           ZLibCompressionLevel level)
        {
            if (use_64bit_signature)
            {
                long destinationLength64 = destLength;

                ZLibError result64 = compress2_64(dest, ref destinationLength64, source, sourceLength, level);

                destLength = (int)destinationLength64;
                return result64;
            }

            int destinationLength = destLength;

            ZLibError result = compress2(dest, ref destinationLength, source, sourceLength, level);

            destLength = destinationLength;
            return result;
        }

        /// <summary>
        /// destLen is dest's capacity on entry and the decompressed size on return. An undersized
        /// dest makes zlib return its buffer error code.
        /// </summary>
        public ZLibError Uncompress(
            byte[] dest,
            ref int destLen,
            byte[] source,
            int sourceLen)
        {
            if (use_64bit_signature)
            {
                long destinationLength = destLen;

                ZLibError result = uncompress64(dest, ref destinationLength, source, sourceLen);

                // The narrowing cast cannot overflow, because zlib's output size is bounded by the
                // int capacity passed in.
                destLen = (int)destinationLength;
                return result;
            }

            int destination_Length = destLen;

            // The 32-bit path passes int lengths directly to zlib.
            ZLibError operationResult = uncompress32(dest, ref destination_Length, source, sourceLen);

            destLen = destination_Length;
            return operationResult;
        }

        // Size of a pointer
        static readonly bool use_64bit_signature = Marshal.SizeOf(Type.GetType("System.IntPtr")) == 8;
    }
}
