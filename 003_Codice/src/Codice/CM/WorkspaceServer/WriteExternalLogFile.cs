/*
 * Writes small diagnostic text files for a workspace, one for tree corruption and one for a tree
 * version newer than supported. Each is written at the path WorkspaceConfigFile.GetWkConfigFile
 * returns for a name stamped to the millisecond. Both gather the current process name, executable
 * path and start time before their specific details. Any exception while collecting or writing is
 * caught and only logged at debug level, so the caller's own error handling goes on unchanged.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.WorkspaceServer
{
    internal static class WriteExternalLogFile
    {
        internal static void WriteCorruptionException(
            WorkspaceInfo wkInfo,
            Exception innerException)
        {
            try
            {
                StringBuilder content = new StringBuilder();
                using (Process proc = Process.GetCurrentProcess())
                {
                    content.AppendLine("Process name: " + proc.ProcessName);
                    content.AppendLine("Process image: " + proc.MainModule.FileName);
                    content.AppendLine("Process started: " + FormatDateTime(proc.StartTime));
                    // Records the message and stack trace of the given exception itself, not of
                    // any exceptions nested inside it.
                    content.AppendLine("Error: " + innerException.Message);
                    content.AppendLine("StackTrace: " + innerException.StackTrace);
                }

                // Each call builds a new name from the current time, so repeated reports produce
                // separate files unless two fall in the same millisecond, when File.WriteAllText
                // overwrites the earlier one.
                string outputFile = WorkspaceConfigFile.GetWkConfigFile(
                    wkInfo, "wkcorruption." + FormatDateTime(DateTime.Now) + ".log");

                File.WriteAllText(outputFile, content.ToString());
            }
            catch (Exception ex)
            {
                mLog.DebugFormat(
                    "Workspace '{0}' corruption message cannot be saved because of the error: {1}",
                    wkInfo.ClientPath,
                    ex.Message);
            }
        }

        internal static void WriteWorkspaceVersionMismatch(
            WorkspaceInfo wkInfo,
            int workspaceVersion,
            int requiredVersion)
        {
            try
            {
                StringBuilder content = new StringBuilder();

                using (Process proc = Process.GetCurrentProcess())
                {
                    content.AppendLine("Process name: " + proc.ProcessName);
                    content.AppendLine("Process image: " + proc.MainModule.FileName);
                    content.AppendLine("Process started: " + FormatDateTime(proc.StartTime));
                    // The version found in the file comes first, then the highest version this
                    // code supports.
                    content.AppendLine("Workspace current version: " + workspaceVersion.ToString());
                    content.AppendLine("Required version: " + requiredVersion.ToString());
                }

                string outputFile = WorkspaceConfigFile.GetWkConfigFile(
                    wkInfo, "wkmismatch." + FormatDateTime(DateTime.Now) + ".log");

                File.WriteAllText(outputFile, content.ToString());
            }
            catch (Exception ex)
            {
                mLog.DebugFormat(
                    "Workspace '{0}' version mismatch message cannot be saved because of the error: {1}",
                    wkInfo.ClientPath,
                    ex.Message);
            }
        }

        static string FormatDateTime(DateTime date)
        {
            // The format has only digits and dots, so the same string serves in log lines and in
            // file names.
            return date.ToString(VERBOSE_DATE_FORMAT);
        }

        const string VERBOSE_DATE_FORMAT = "yyyy.MM.dd.HH.mm.ss.fff";

        /// <summary>
        /// Uses the same logger name as WorkspaceTreeDataStore, so these messages appear alongside
        /// its entries.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("WorkspaceDataStore");
    }
}
