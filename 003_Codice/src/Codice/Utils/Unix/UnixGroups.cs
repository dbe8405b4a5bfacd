/*
 * Lists the local group database by walking libc's setgrent/getgrent/endgrent iterator and copying
 * each returned struct group into a UnixGroup. The iterator is process-wide, so the lock keeps
 * callers of this method from interleaving it, and endgrent runs in finally even if reading an
 * entry throws. Fields are read at fixed byte offsets, and each entry is copied at once because
 * getgrent may reuse its storage on the next call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Codice.Utils.Unix
{
    public static class UnixGroups
    {
        public static List<UnixGroup> GetLocalGroups()
        {
            var groups = new List<UnixGroup>();

            lock (mSyncLock)
            {
                UnixNativeMethods.setgrent();

                try
                {
                    IntPtr group;
                    while ((group = UnixNativeMethods.getgrent()) != IntPtr.Zero)
                        groups.Add(BuildGroup(group));
                }
                finally
                {
                    UnixNativeMethods.endgrent();
                }
            }

            return groups;
        }

        static UnixGroup BuildGroup(IntPtr group)
        {
            return new UnixGroup(
                (uint)Marshal.ReadInt32(group, ID_OFFSET),
                UnixNativeMethods.FromNativeString(
                    Marshal.ReadIntPtr(group, NAME_OFFSET)),
                ReadMemberNames(
                    Marshal.ReadIntPtr(group, MEMBERS_OFFSET)));
        }

        static string[] ReadMemberNames(IntPtr members)
        {
            if (members == IntPtr.Zero)
                return new string[0];

            var names = new List<string>();
            int index = 0;

            while (true)
            {
                // Element i of gr_mem sits i pointer-widths in, so on 64-bit index 2 is at byte
                // 16; a NULL pointer ends the list.
                IntPtr member = Marshal.ReadIntPtr(members, index * IntPtr.Size);

                if (member == IntPtr.Zero)
                    break;

                names.Add(UnixNativeMethods.FromNativeString(member));
                index++;
            }

            return names.ToArray();
        }

        const int NAME_OFFSET = 0; // gr_name, first field under glibc/musl/BSD/Darwin alike
        const int ID_OFFSET = 16; // gr_gid on 64-bit targets
        const int MEMBERS_OFFSET = 24; // gr_mem on 64-bit targets

        static readonly object mSyncLock = new object();
    }
}
