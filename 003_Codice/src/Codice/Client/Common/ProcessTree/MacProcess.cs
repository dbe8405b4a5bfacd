/*
 * Gets the parent ids and command lines of macOS processes. The parent id comes from a native
 * proc_pidinfo call that fills a managed copy of the task-all-info structure. The command line
 * comes from running ps and trimming its output. When either path fails the result is null, and ps
 * failures and exceptions are logged.
 */
using System;
using System.Runtime.InteropServices;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.Common.ProcessTree
{
    internal class MacProcess
    {
        internal static int? GetParentPid(int pid)
        {
            proc_taskallinfo? processInfo = GetProcessInfoById(pid);
            // The native parent id is unsigned and is cast to int; a process that cannot be read
            // gives null.
            return processInfo.HasValue ? (int) processInfo.Value.pbsd.pbi_ppid : (int?)null;
        }

        const int MAXCOMLEN = 16;

        /// <summary>
        /// The buffer is passed as a raw pointer, so the structs below must match the native layout
        /// field by field and in total size.
        /// </summary>
        [DllImport("libproc", EntryPoint = "proc_pidinfo", SetLastError = true)]
        unsafe static extern int proc_pidinfo(
            int pid, int flavor, ulong arg, proc_taskallinfo* buffer, int bufferSize);
        
        internal static ProcessTreeNode BuildProcessTreeNode(System.Diagnostics.Process process)
        {
            return new ProcessTreeNode
            {
                ProcessName = process.ProcessName,
                Id = process.Id,
                Command = GetCommand(process),
            };
        }

        static string GetCommand(System.Diagnostics.Process process)
        {
            try
            {
                // Success is judged only by an empty Error text; the error code is used only in
                // the log line when Error is set.
                ProcessResult psng_result = CmdRunner.ExecuteCommandInThreadWithResult(new string[] {
                        "ps",
                        string.Format("-o command= {0}", process.Id)});

                if (string.IsNullOrEmpty(psng_result.Error))
                {
                    string cmd = psng_result.Output.Trim();
                    return cmd;
                }

                mLog.ErrorFormat("Cannot get process command line for {0}: {1} ({2})",
                    process.ProcessName, psng_result.Error, psng_result.ErrorCode);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Cannot get process command line for {0}: {1}", process.ProcessName, ex.Message);

                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }

            return null;
        }

        unsafe static proc_taskallinfo? GetProcessInfoById(int pid)
        {
            // Negative ids are rejected before the native call is made.
            if (pid < 0)
                return null;

            int bufferSize = sizeof(proc_taskallinfo);
            proc_taskallinfo processInfo = new proc_taskallinfo();

            int result = proc_pidinfo(pid, PROC_PIDTASKALLINFO, 0, &processInfo, bufferSize);
            // proc_pidinfo returns the number of bytes it filled, so any other count than the full
            // struct size, including zero or a negative error, means the data is missing or
            // partial and null is returned.
            if (result != bufferSize)
            {
                return null;
            }

            return processInfo;
        }

        /// <summary>
        /// Flavor value that asks proc_pidinfo for the combined BSD and task information laid out
        /// as proc_taskallinfo.
        /// </summary>
        const int PROC_PIDTASKALLINFO = 2;

        /// <summary>
        /// Managed mirror of the native BSD process info. Only pbi_ppid is read here, but every
        /// field is kept so that its offset and the struct's total size stay right. The fixed byte
        /// arrays are MAXCOMLEN bytes and twice MAXCOMLEN bytes long.
        /// </summary>
        struct proc_bsdinfo
        {
            internal uint pbi_flags; /* 64bit; emulated etc */
            internal uint pbi_status;
            internal uint pbi_xstatus;
            internal uint pbi_pid;
            internal uint pbi_ppid;
            internal uint pbi_uid;
            internal uint pbi_gid;
            internal uint pbi_ruid;
            internal uint pbi_rgid;
            internal uint pbi_svuid;
            internal uint pbi_svgid;
            internal uint reserved;
            internal unsafe fixed byte pbi_comm[MAXCOMLEN];
            internal unsafe fixed byte pbi_name[MAXCOMLEN * 2];
            internal uint pbi_nfiles;
            internal uint pbi_pgid;
            internal uint pbi_pjobc;
            internal uint e_tdev;
            internal uint e_tpgid;
            internal int pbi_nice;
            internal ulong pbi_start_tvsec;
            internal ulong pbi_start_tvusec;
        }

        /// <summary>
        /// Task statistics that follow the BSD info. None of its fields are read, but its size
        /// counts toward the byte total that is checked after the native call.
        /// </summary>
        struct proc_taskinfo
        {
            internal ulong pti_virtual_size;
            internal ulong pti_resident_size;
            internal ulong pti_total_user;
            internal ulong pti_total_system;
            internal ulong pti_threads_user;
            internal ulong pti_threads_system;
            internal int pti_policy;
            internal int pti_faults;
            internal int pti_pageins;
            internal int pti_cow_faults;
            internal int pti_messages_sent;
            internal int pti_messages_received;
            internal int pti_syscalls_mach;
            internal int pti_syscalls_unix;
            internal int pti_csw;
            internal int pti_threadnum;
            internal int pti_numrunning;
            internal int pti_priority;
        }

        struct proc_taskallinfo
        {
            internal proc_bsdinfo pbsd;
            internal proc_taskinfo ptinfo;
        }

        private static readonly ILog mLog = LogManager.GetLogger("MacProcess");
    }
}
