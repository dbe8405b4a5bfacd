/*
 * Routes LZ4 compress and decompress calls to a native library chosen at run time: on Windows, one
 * of two DLLs that matches the process bitness; elsewhere, the system liblz4. Callers pass raw
 * pointers, so buffers must stay pinned and the size arguments must not exceed the memory behind
 * them, because these wrappers add no checks. The Windows imports bind dll_-prefixed exports with
 * the Cdecl convention. The other imports bind the standard LZ4_compress_default and
 * LZ4_decompress_safe entry points. High compression is offered only on Windows.
 */
using Codice.Utils;

namespace PlasticPipe.PlasticProtocol.Lz4
{
    // Check lz4\lz4.h for alternate functions that use less memory or
    // dictionary buffers
    public static class Lz4Api
    {
        /// <summary>
        /// Returns the number of bytes written to destination, capped by maxDestSize; on the liblz4
        /// path, 0 means compression failed, and PlasticLz4Stream then sends the data uncompressed.
        /// </summary>
        unsafe public static int LZ4_compress(
            byte* source, byte* destination, int sourceSize, int maxDestSize)
        {
            if (PlatformIdentifier.IsWindows())
            {
                if (Is64BitProcess())
                {
                    return LZ4_compress_x64(source, destination, sourceSize, maxDestSize);
                }
                else
                {
                    return LZ4_compress_x86(source, destination, sourceSize, maxDestSize);
                }
            }
            else
            {
                return LZ4_compress_default(source, destination, sourceSize, maxDestSize);
            }
        }

        /// <summary>
        /// No destination capacity is passed, so the caller alone must size destination for the
        /// largest output that size input bytes can produce.
        /// </summary>
        unsafe public static int LZ4_compressHC(
            byte* source, byte* destination, int size)
        {
            if (PlatformIdentifier.IsWindows())
            {
                if (Is64BitProcess())
                {
                    return LZ4_compressHC_x64(source, destination, size);
                }
                else
                {
                    return LZ4_compressHC_x86(source, destination, size);
                }
            }
            else
            {
                // Non-Windows callers get this exception rather than a fallback to the default
                // compressor.
                throw new System.NotImplementedException(
                    "High compression is not yet available on Unix-alike OSs.");
            }
        }

        /// <summary>
        /// Returns the decompressed byte count; on the liblz4 path LZ4_decompress_safe returns a
        /// negative value for malformed input and never writes past maxDecompressedSize.
        /// </summary>
        unsafe public static int LZ4_uncompress(
            byte* source, byte* destination, int compressedSize, int maxDecompressedSize)
        {
            if (PlatformIdentifier.IsWindows())
            {
                if (Is64BitProcess())
                {
                    return LZ4_uncompress_x64(source, destination, compressedSize, maxDecompressedSize);
                }
                else
                {
                    return LZ4_uncompress_x86(source, destination, compressedSize, maxDecompressedSize);
                }
            }
            else
            {
                return LZ4_decompress_safe(source, destination, compressedSize, maxDecompressedSize);
            }
        }

        /// <summary>
        /// IntPtr is 8 bytes in a 64-bit process and 4 in a 32-bit one, and a native DLL of the
        /// other bitness could not be loaded into the process.
        /// </summary>
        static bool Is64BitProcess()
        {
            return System.IntPtr.Size == 8;
        }

        /// <summary>
        /// The x86 and x64 imports share entry point names and differ only in the DLL they load;
        /// P/Invoke binds a library when it is first called, so a host only loads the one its
        /// branch reaches.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(
            LZ4_X86_DLL, EntryPoint = "dll_LZ4_compress",
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        extern unsafe static int LZ4_compress_x86(
            byte* source, byte* destination, int sourceSize, int maxDestSize);

        [System.Runtime.InteropServices.DllImport(
            LZ4_X86_DLL, EntryPoint = "dll_LZ4_compressHC",
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        extern unsafe static int LZ4_compressHC_x86(
            byte* source, byte* destination, int size);

        [System.Runtime.InteropServices.DllImport(
            LZ4_X86_DLL, EntryPoint = "dll_LZ4_uncompress",
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        extern unsafe static int LZ4_uncompress_x86(
            byte* source, byte* destination, int compressedSize, int maxDecompressedSize);

        [System.Runtime.InteropServices.DllImport(
            LZ4_X64_DLL, EntryPoint = "dll_LZ4_compress",
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        extern unsafe static int LZ4_compress_x64(
            byte* source, byte* destination, int sourceSize, int maxDestSize);

        [System.Runtime.InteropServices.DllImport(
            LZ4_X64_DLL, EntryPoint = "dll_LZ4_compressHC",
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        extern unsafe static int LZ4_compressHC_x64(
            byte* source, byte* destination, int size);

        [System.Runtime.InteropServices.DllImport(
            LZ4_X64_DLL, EntryPoint = "dll_LZ4_uncompress",
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        extern unsafe static int LZ4_uncompress_x64(
            byte* source, byte* destination, int compressedSize, int maxDecompressedSize);

        /// <summary>
        /// No CallingConvention is given, so the platform default applies, and the extension-less
        /// library name lets the runtime resolve the platform's file name.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(
            LZ4_UNIX, EntryPoint = "LZ4_compress_default")]
        extern unsafe static int LZ4_compress_default(
            byte* source, byte* destination, int sourceSize, int maxDestSize);

        [System.Runtime.InteropServices.DllImport(
            LZ4_UNIX, EntryPoint = "LZ4_decompress_safe")]
        extern unsafe static int LZ4_decompress_safe(
            byte* source, byte* destination, int compressedSize, int maxDecompressedSize);

        const string LZ4_X86_DLL = "lz4X86.dll";
        const string LZ4_X64_DLL = "lz4X64.dll";
        const string LZ4_UNIX = "liblz4";
    }
}
