using System.Runtime.InteropServices;

namespace Codice.Utils.Unix
{
    /// <summary>
    /// Reads errno after a failed libc call and describes it.
    /// </summary>
    public static class UnixErrno
    {
        /// <summary>
        /// Errno saved for SetLastError imports. Read it right after the failing call, before
        /// another such call overwrites it.
        /// </summary>
        public static int GetLast()
        {
            return Marshal.GetLastWin32Error();
        }

        public static string GetDescription(int errno)
        {
            string description = UnixNativeMethods.FromNativeString(
                UnixNativeMethods.strerror(errno));

            if (string.IsNullOrEmpty(description))
                return string.Format("errno {0}", errno);

            return description;
        }
    }
}
