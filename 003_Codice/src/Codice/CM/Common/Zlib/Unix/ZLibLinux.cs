/*
 * Calls the system zlib library libz.so.1 through P/Invoke to implement IZLibCompression. Each
 * public method picks a native signature by process bitness: 64-bit processes pass lengths as
 * long, matching C unsigned long on 64-bit Linux, and 32-bit processes pass int. The caller's int
 * length is copied, passed by reference, and copied back after the call, because zlib reads it as
 * the destination capacity and overwrites it with the bytes actually produced. zlib's status code
 * is returned unchanged for the caller to check.
 */
using System;
using System.Runtime.InteropServices;

using Codice.CM.Common.Zlib.Types;

namespace Codice.CM.Common.Zlib.Unix
{
    public class ZLibLinux : IZLibCompression
    {
        [DllImport("libz.so.1", EntryPoint = "zlibVersion")]
        private static extern IntPtr zlibVersion();

        [DllImport("libz.so.1", EntryPoint = "compress")]
        private static extern ZLibError compress(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength);

        [DllImport("libz.so.1", EntryPoint = "compress2")]
        private static extern ZLibError compress2(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength,
            ZLibCompressionLevel level);

        /// <summary>
        /// These bind to the same native entry points as the int versions, but declare the lengths
        /// as long for 64-bit processes.
        /// </summary>
        [DllImport("libz.so.1", EntryPoint = "compress")]
        private static extern ZLibError compress64(
            byte[] dest,
            ref long destLength,
            byte[] source,
            long sourceLength);

        [DllImport("libz.so.1", EntryPoint = "compress2")]
        private static extern ZLibError compress2_64(
            byte[] dest,
            ref long destLength,
            byte[] source,
            long sourceLength,
            ZLibCompressionLevel level);

        /// <summary>
        /// The two uncompress bindings differ only in the width of their length parameters.
        /// </summary>
        [DllImport("libz.so.1", EntryPoint = "uncompress")]
        private static extern ZLibError uncompress64(
            byte[] dest,
            ref long destLen,
            byte[] source,
            long sourceLen);

        [DllImport("libz.so.1", EntryPoint = "uncompress")]
        private static extern ZLibError uncompress32(
            byte[] dest,
            ref int destLen,
            byte[] source,
            int sourceLen);

        /// <summary>
        /// Copies the C string zlib returns; the pointer belongs to the library and is not freed
        /// here.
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
            // Only the 32-bit path uses this copy.
            int destinationLength = destLength;

            if (use_64bit_signature)
            {
                // On entry this is dest's capacity; zlib replaces it with the compressed size.
                long destinationLength64 = destLength;

                // The int source length widens to long implicitly.
                ZLibError result64 = compress64(dest, ref destinationLength64, source, sourceLength);

                // The narrowing cast keeps the value, because zlib writes a size no larger than
                // the capacity passed in, and that capacity came from an int.
                destLength = (int)destinationLength64;
                return result64;
            }

            ZLibError result = compress(dest, ref destinationLength, source, sourceLength);

            destLength = destinationLength;
            return result;
        }

        /// <summary>
        /// Works the same way as Compress, but passes the compression level through to compress2.
        /// </summary>
        public ZLibError Compress2(
           byte[] dest,
           ref int destLength,
           byte[] source,
           int sourceLength,
           ZLibCompressionLevel level)
        {
            int destinationLength = destLength;

            if (use_64bit_signature)
            {
                long destinationLength64 = destLength;

                ZLibError result64 = compress2_64(dest, ref destinationLength64, source, sourceLength, level);

                destLength = (int)destinationLength64;
                return result64;
            }

            ZLibError result = compress2(dest, ref destinationLength, source, sourceLength, level);

            destLength = destinationLength;
            return result;
        }

        /// <summary>
        /// destLen must hold dest's capacity on entry and holds the decompressed size on return. If
        /// dest is too small, zlib returns its buffer error code.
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

                // The int source length widens to long; the result size is then narrowed back, and
                // it cannot exceed the original int capacity.
                ZLibError result = uncompress64(dest, ref destinationLength, source, sourceLen);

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
