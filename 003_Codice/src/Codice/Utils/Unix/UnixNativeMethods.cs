/*
 * Declares the libc entry points used by the Unix helpers and converts strings between .NET and
 * NUL-terminated UTF-8. LStat picks one of three stat symbols, chosen once per process by checking
 * the platform and trying to bind lstat. Calls that set errno are imported with SetLastError so
 * callers can read it through Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Codice.Utils.Unix
{
    /// <summary>
    /// Direct bindings to libc. All native memory is owned by the callers as byte[] or
    /// IntPtr buffers: this layer only translates and forwards.
    /// </summary>
    internal static class UnixNativeMethods
    {
        internal static byte[] ToNativePath(string path)
        {
            // The extra byte stays zero and terminates the string: "/tmp" takes 4 bytes plus the
            // NUL, and "é" takes 2 plus the NUL. A null path throws.
            var nativePath = new byte[Encoding.UTF8.GetByteCount(path) + 1];

            Encoding.UTF8.GetBytes(path, 0, path.Length, nativePath, 0);

            return nativePath;
        }

        internal static string FromNativeString(IntPtr value)
        {
            if (value == IntPtr.Zero)
                return null;

            int length = 0;
            // Scans byte by byte up to the first zero, so the pointer must reference a
            // NUL-terminated string; a null pointer yields null.
            while (Marshal.ReadByte(value, length) != 0)
                length++;

            var buffer = new byte[length];
            Marshal.Copy(value, buffer, 0, length);

            return Encoding.UTF8.GetString(buffer);
        }

        internal static int LStat(byte[] path, byte[] statBuffer)
        {
            // The flavor is fixed for the process, so every call takes the same branch.
            switch (mLStatFlavor)
            {
                case LStatFlavor.DarwinInode64:
                    return lstat_inode64(path, statBuffer);
                case LStatFlavor.LegacyGlibc:
                    return __lxstat(STAT_VER_KERNEL, path, statBuffer);
                default:
                    return lstat(path, statBuffer);
            }
        }

        static LStatFlavor GetLStatFlavor()
        {
            // x86_64 Darwin needs the lstat$INODE64 symbol for the 64-bit inode layout.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return (RuntimeInformation.ProcessArchitecture == Architecture.X64)
                    ? LStatFlavor.DarwinInode64
                    : LStatFlavor.Standard;

            // glibc <= 2.32 only exports the versioned __lxstat() entry point.
            return CanResolveLStat() ? LStatFlavor.Standard : LStatFlavor.LegacyGlibc;
        }

        static bool CanResolveLStat()
        {
            try
            {
                // The stat result is ignored because the call only checks that the lstat symbol
                // binds; a missing export raises EntryPointNotFoundException when first called.
                lstat(ToNativePath("/"), UnixStatBuffer.Allocate());
                return true;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// byte[] arguments are passed as pointers to the arrays, so paths must already carry their
        /// NUL terminator from ToNativePath.
        /// </summary>
        [DllImport(LIBC, SetLastError = true)]
        static extern int lstat(byte[] path, byte[] statBuffer);

        [DllImport(LIBC, SetLastError = true, EntryPoint = "lstat$INODE64")]
        static extern int lstat_inode64(byte[] path, byte[] statBuffer);

        [DllImport(LIBC, SetLastError = true)]
        static extern int __lxstat(int version, byte[] path, byte[] statBuffer);

        [DllImport(LIBC, SetLastError = true)]
        internal static extern uint getuid();

        [DllImport(LIBC, SetLastError = true)]
        internal static extern int chmod(byte[] path, uint mode);

        /// <summary>
        /// IntPtr stands for size_t and ssize_t, so the same declaration works in 32-bit and 64-bit
        /// processes.
        /// </summary>
        [DllImport(LIBC, SetLastError = true)]
        internal static extern IntPtr readlink(byte[] path, byte[] buffer, IntPtr bufferSize);

        [DllImport(LIBC, SetLastError = true)]
        internal static extern int symlink(byte[] target, byte[] linkPath);

        [DllImport(LIBC, SetLastError = true)]
        internal static extern int unlink(byte[] path);

        [DllImport(LIBC, SetLastError = true)]
        internal static extern int lutimes(byte[] path, byte[] times);

        /// <summary>
        /// Imported without SetLastError, so calling it leaves the recorded last error untouched.
        /// </summary>
        [DllImport(LIBC)]
        internal static extern IntPtr strerror(int errno);

        /// <summary>
        /// Returns an error number directly rather than through errno, and sets result to zero when
        /// no entry matches.
        /// </summary>
        [DllImport(LIBC, SetLastError = true)]
        internal static extern int getpwuid_r(
            uint uid, IntPtr passwd, IntPtr buffer, IntPtr bufferSize, out IntPtr result);

        [DllImport(LIBC, SetLastError = true)]
        internal static extern void setpwent();

        [DllImport(LIBC, SetLastError = true)]
        internal static extern IntPtr getpwent();

        [DllImport(LIBC, SetLastError = true)]
        internal static extern void endpwent();

        [DllImport(LIBC, SetLastError = true)]
        internal static extern void setgrent();

        [DllImport(LIBC, SetLastError = true)]
        internal static extern IntPtr getgrent();

        [DllImport(LIBC, SetLastError = true)]
        internal static extern void endgrent();

        // __lxstat()'s ver argument.
        const int STAT_VER_KERNEL = 0;
        const string LIBC = "libc";

        // Resolved once on first LStat() call.
        static readonly LStatFlavor mLStatFlavor = GetLStatFlavor();

        enum LStatFlavor
        {
            Standard, // lstat()
            DarwinInode64,
            LegacyGlibc // __lxstat()
        }
    }
}
