/*
 * Reads the parent ids and command lines of Windows processes through WMI queries on
 * Win32_Process, one query per value. Each lookup reads only the first row returned and disposes
 * the searcher and the result set. Any exception is logged and swallowed, so callers only see
 * null.
 */
using System;
using System.Management;

using Codice.LogWrapper;

namespace Codice.Client.Common.ProcessTree
{
    internal class WindowsProcess
    {
        internal static int? GetParentPid(int pid)
        {
            string queryString = string.Format(
                "select parentprocessid from win32_process where processid = {0}", pid);

            try
            {
                using (ManagementObjectSearcher query = new ManagementObjectSearcher(queryString))
                {
                    using (ManagementObjectCollection results = query.Get())
                    {
                        // The loop returns on its first row; when no process has that id there are
                        // no rows, and control falls through to the null at the end.
                        foreach (ManagementBaseObject wmiObject in results)
                        {
                            object parentPid = wmiObject.Properties["parentprocessid"].Value;

                            if (parentPid == null)
                                return null;

                            // WMI reports the parent id as an unsigned value, so Convert.ToInt32
                            // turns it into the int the callers expect.
                            return Convert.ToInt32(parentPid);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Cannot get parent pid for {0}: {1}", pid, ex.Message);

                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }

            return null;
        }

        internal static ProcessTreeNode BuildProcessTreeNode(System.Diagnostics.Process process)
        {
            return new ProcessTreeNode
            {
                ProcessName = process.ProcessName,
                Id = process.Id,
                Command = GetCommandLine(process),
            };
        }

        private static string GetCommandLine(System.Diagnostics.Process process)
        {
            string queryString = string.Format(
                "select commandline FROM win32_process where processid = {0}", process.Id);

            try
            {
                using (ManagementObjectSearcher query = new ManagementObjectSearcher(queryString))
                {
                    using (ManagementObjectCollection results = query.Get())
                    {
                        foreach (ManagementBaseObject wmiObject in results)
                        {
                            object property = wmiObject.Properties["commandline"].Value;
                            // Convert.ToString turns a null command line into an empty string, so
                            // here only a missing row or an exception yields null.
                            return Convert.ToString(property);
                        }
                    }
                }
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

        private static readonly ILog mLog = LogManager.GetLogger("WindowsProcess");
    }
}
