/*
 * Gathers the log files named in three client log configuration files, plus their .1 and .2
 * rollover files, and, when the edition flag is set, a server debug log; then copies into a
 * destination directory only the log entries at or after a given time. Each copy gets a time
 * suffix and is deleted when nothing qualified. A failure on one file is logged and does not stop
 * the others, but errors while reading the configuration files are not caught here.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.Common.Logging
{
    public class LogFileExporter
    {
        public static void SaveRelevantLogs(DateTime since, string destinationDirectory, bool bCloudOrDvcsEdition)
        {
            // A start time in the future can match no entry, so nothing is exported.
            if (since > DateTime.Now)
                return;

            if (!Directory.Exists(destinationDirectory))
            {
                mLog.ErrorFormat("Unable to export log files as directory '{0}' does not exist",
                    destinationDirectory);
                return;
            }

            string plasticClientConfigFile = ConfigFileLocation.GetConfigFilePath("plastic.log.conf");
            string gluonClientConfigFile = ConfigFileLocation.GetConfigFilePath("gluon.log.conf");
            string plasticGuiConfigFile = ConfigFileLocation.GetConfigFilePath("cm.log.conf");

            IList<string> logFilePaths = new List<string>();
            AddLogFilePaths(logFilePaths, LogFileFinder.GetLoggingPaths(plasticClientConfigFile));
            AddLogFilePaths(logFilePaths, LogFileFinder.GetLoggingPaths(gluonClientConfigFile));
            AddLogFilePaths(logFilePaths, LogFileFinder.GetLoggingPaths(plasticGuiConfigFile));

            if (bCloudOrDvcsEdition)
            {
                // The server log is located one level above the application directory, under
                // server; unlike the configuration paths it is added without an existence check,
                // so if it is absent its copy fails and is only logged.
                string plasticServerLogPath = Path.Combine(ApplicationLocation.GetAppPath(),
                    Path.Combine("..", Path.Combine("server", "plastic.debug.log.txt")));
                logFilePaths.Add(plasticServerLogPath);
            }

            foreach (var logFilePath in logFilePaths)
            {
                try
                {
                    CopyRelevantLogs(logFilePath, since, destinationDirectory);
                }
                catch (Exception e)
                {
                    mLog.ErrorFormat("Failed to copy relevant logs since '{0}' to '{1}': {2}",
                        since, destinationDirectory, e.Message);
                    mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);
                }
            }
        }

        static void AddLogFilePaths(IList<string> logFilePaths, List<string> basePaths)
        {
            foreach (var basePath in basePaths)
            {
                AddLogFilePath(logFilePaths, basePath);
                // Only rollover files that exist are added, through AddLogFilePath.
                AddLogFilePath(logFilePaths, basePath + ".1");
                AddLogFilePath(logFilePaths, basePath + ".2");
            }
        }

        static void AddLogFilePath(IList<string> logFilePaths, string path)
        {
            if (File.Exists(path))
                logFilePaths.Add(path);
        }

        static void CopyRelevantLogs(string logFile, DateTime since, string destinationDirectory)
        {
            string justTheFileName = Path.GetFileName(logFile);
            // The suffix is the current time down to ten-thousandths of a second, so repeated
            // exports of the same log do not overwrite each other.
            string result = Path.Combine(
                destinationDirectory,
                justTheFileName + "_" + DateTime.Now.ToString("yyyyMMddHHmmssffff"));

            // File.CreateText overwrites any file already at that path.
            StreamWriter sw = File.CreateText(result);

            LogFileReader lfr = new LogFileReader(
                logFile, delegate (DateTime logTime)
            {
                return logTime >= since;
            });

            try
            {
                string logLine = null;
                while ((logLine = lfr.ReadLine()) != null)
                {
                    sw.WriteLine(logLine);
                }
            }
            finally
            {
                if (lfr != null)
                    lfr.Close();

                if (sw != null)
                    sw.Close();
            }

            // An empty output means no entry qualified, so the file is removed instead of being
            // left behind.
            if (new FileInfo(result).Length == 0)
                File.Delete(result);
        }

        static ILog mLog = LogManager.GetLogger("HelpMeLogFileExporter");
    }
}
