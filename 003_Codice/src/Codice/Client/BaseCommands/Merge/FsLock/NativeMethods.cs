/*
 * Declares the Restart Manager entry points and the records they marshal. A caller starts a
 * session to get a handle and key, registers file paths in it, asks for the list of processes
 * using those files, and ends the session. RM_PROCESS_INFO mirrors the native record field by
 * field, so its field order and fixed string sizes must stay as they are.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Codice.Client.BaseCommands.Merge.FsLock
{
    /// <summary>
    /// The Windows Restart Manager calls that tell which process holds a file open.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Length in characters of a session key; the StringBuilder passed to RmStartSession needs
        /// room for it plus a terminating null.
        /// </summary>
        internal const int CCH_RM_SESSION_KEY = 32;
        internal const int CCH_RM_MAX_APP_NAME = 255;
        internal const int CCH_RM_MAX_SVC_NAME = 63;

        [StructLayout(LayoutKind.Sequential)]
        internal struct RM_UNIQUE_PROCESS
        {
            public uint dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;

            /// <summary>
            /// ByValTStr embeds a fixed array of the maximum name length plus one for the
            /// terminating null, matching the native record's inline buffer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)]
            public string strAppName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)]
            public string strServiceShortName;

            public uint ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;

            /// <summary>
            /// Marshalled as a four-byte Win32 BOOL rather than a one-byte bool, so the record
            /// keeps its native size.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        internal static extern int RmStartSession(
            out uint pSessionHandle, int dwSessionFlags, StringBuilder strSessionKey);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        internal static extern int RmRegisterResources(
            uint pSessionHandle,
            uint nFiles,
            string[] rgsFilenames,
            uint nApplications,
            RM_UNIQUE_PROCESS[] rgApplications,
            uint nServices,
            string[] rgsServiceNames);

        /// <summary>
        /// pnProcInfo is the capacity of rgAffectedApps going in and the count filled coming out;
        /// pnProcInfoNeeded reports how many entries exist, so a caller can retry with a larger
        /// array.
        /// </summary>
        [DllImport("rstrtmgr.dll")]
        internal static extern int RmGetList(
            uint dwSessionHandle,
            out uint pnProcInfoNeeded,
            ref uint pnProcInfo,
            [In, Out] RM_PROCESS_INFO[] rgAffectedApps,
            ref uint lpdwRebootReasons);

        [DllImport("rstrtmgr.dll")]
        internal static extern int RmEndSession(uint pSessionHandle);
    }
}
