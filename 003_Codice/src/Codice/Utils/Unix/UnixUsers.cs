using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Codice.Utils.Unix
{
    public static class UnixUsers
    {
        /// <summary>
        /// The real user id of the process, as returned by getuid().
        /// </summary>
        public static uint GetRealUserId()
        {
            return UnixNativeMethods.getuid();
        }

        /// <summary>
        /// The account name of the real user id, through getuid() + getpwuid_r().
        /// Returns null when the account can't be resolved.
        /// </summary>
        public static string GetRealUserName()
        {
            // The passwd struct is smaller than PASSWD_SIZE on the supported targets;
            // pad generously.
            IntPtr passwd = Marshal.AllocHGlobal(PASSWD_SIZE);
            // Both blocks are freed in finally, whichever way the call ends.
            IntPtr stringBuffer = Marshal.AllocHGlobal(PASSWD_BUFFER_SIZE);

            try
            {
                IntPtr result;
                int returnCode = UnixNativeMethods.getpwuid_r(
                    UnixNativeMethods.getuid(),
                    passwd, stringBuffer, new IntPtr(PASSWD_BUFFER_SIZE),
                    out result);

                // Non-zero covers errors such as ERANGE when 4096 bytes can't hold the entry. A
                // zero code with a NULL result means no account exists for the uid.
                if (returnCode != 0 || result == IntPtr.Zero)
                    return null;

                // pw_name points into stringBuffer, so the name is copied out before finally frees
                // it.
                return ReadName(passwd);
            }
            finally
            {
                Marshal.FreeHGlobal(stringBuffer);
                Marshal.FreeHGlobal(passwd);
            }
        }

        /// <summary>
        /// Local accounts through setpwent/getpwent/endpwent, with uid and name read
        /// from each entry directly.
        /// </summary>
        public static List<UnixAccount> GetLocalUsers()
        {
            var users = new List<UnixAccount>();

            // getpwent shares one process-wide cursor. The lock stops concurrent walks from
            // interleaving.
            lock (mSyncLock)
            {
                UnixNativeMethods.setpwent();
                try
                {
                    IntPtr passwd;
                    // Id and name are copied at once, because the next getpwent may reuse the
                    // struct.
                    while ((passwd = UnixNativeMethods.getpwent()) != IntPtr.Zero)
                        users.Add(new UnixAccount(ReadId(passwd), ReadName(passwd)));
                }
                finally
                {
                    UnixNativeMethods.endpwent();
                }
            }

            return users;
        }

        static string ReadName(IntPtr passwd)
        {
            return UnixNativeMethods.FromNativeString(
                Marshal.ReadIntPtr(passwd, NAME_OFFSET));
        }

        static uint ReadId(IntPtr passwd)
        {
            return (uint)Marshal.ReadInt32(passwd, ID_OFFSET);
        }

        const int NAME_OFFSET = 0; // pw_name, first field under glibc/musl/BSD/Darwin alike
        const int ID_OFFSET = 16; // pw_uid on 64-bit targets
        const int PASSWD_SIZE = 256;
        const int PASSWD_BUFFER_SIZE = 4096;

        static readonly object mSyncLock = new object();
    }
}
