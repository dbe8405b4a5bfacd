/*
 * Reads the parent ids and command lines of Linux processes from the proc file system, turning
 * every failure into null rather than an exception. GetParentPid parses the process's stat file.
 * BuildProcessTreeNode fills a node with the name, the id and the raw content of the cmdline file.
 */
using System;
using System.Globalization;
using System.IO;

using Codice.LogWrapper;

namespace Codice.Client.Common.ProcessTree
{
    internal class LinuxProcess
    {
        internal static int? GetParentPid(int pid)
        {
            string statFile = GetStatFilePathForProcess(pid);

            // A missing stat file means the process is not visible, so null is returned before any
            // read is tried.
            if (!File.Exists(statFile))
                return null;

            try
            {
                // The stat line is split on single spaces and the fourth field (index 3) is taken
                // as the parent pid, so a line with fewer than four fields or a non-numeric value
                // yields null.
                string[] stat = File.ReadAllText(statFile).Split(' ');
                if (stat.Length < 4)
                    return null;

                int parsedValue;
                if (!int.TryParse(stat[3], out parsedValue))
                    return null;

                return parsedValue;
            }
            catch(Exception ex)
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
                Command = GetCommand(process.Id),
            };
        }

        static string GetCommand(int pid)
        {
            try
            {
                string cmdLinePath = GetCmdLinePathForProcess(pid);
                // The file is returned exactly as read, so the arguments stay separated by the NUL
                // characters the kernel writes between them.
                return File.Exists(cmdLinePath) ?
                    File.ReadAllText(cmdLinePath) : null;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Cannot get process command line for {0}: {1}", pid, ex.Message);

                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }

            return null;
        }

        static string GetStatFilePathForProcess(int pid)
        {
            // Invariant culture keeps the pid as plain digits; for example, pid 42 gives
            // /proc/42/stat.
            return RootPath + pid.ToString(CultureInfo.InvariantCulture) + StatFileName;
        }

        internal static string GetCmdLinePathForProcess(int pid)
        {
            return RootPath + pid.ToString(CultureInfo.InvariantCulture) + CmdLineFileName;
        }

        const string RootPath = "/proc/";
        const string StatFileName = "/stat";
        const string CmdLineFileName = "/cmdline";

        private static readonly ILog mLog = LogManager.GetLogger("LinuxProcess");
    }
}
