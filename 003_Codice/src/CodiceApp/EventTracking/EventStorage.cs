/*
 * Locates event files and opens them with retries. Each process writes to its own file, named from
 * its pid, in the events directory under the given storage path. GetEventsFilePathList finds every
 * such file through the events.*.dat pattern.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.LogWrapper;

namespace CodiceApp.EventTracking
{
    public static class EventStorage
    {
        public static string GetEventsFilePath(string eventStoragePath)
        {
            return ApplicationConfig.GetConfigFileName(
                eventStoragePath,
                EVENTS_DIRECTORY,
                GetEventsFileName());
        }

        public static List<string> GetEventsFilePathList(string eventStoragePath)
        {
            return ApplicationConfig.GetConfigFileNameList(
                eventStoragePath,
                EVENTS_DIRECTORY,
                GetEventsFilePattern());
        }

        /// <summary>
        /// Opens or creates the file with no sharing, so a writer and a sender never use it at the
        /// same time. Each failed attempt except the last sleeps 20 ms, and the last failure is
        /// rethrown. A maxRetries below 1 skips the loop and returns null.
        /// </summary>
        public static FileStream GetFileStream(string filePath, FileAccess access, int maxRetries)
        {
            for (int i = 1; i <= maxRetries; i++)
            {
                try
                {
                    return new FileStream(filePath, FileMode.OpenOrCreate, access, FileShare.None);
                }
                catch (Exception ex)
                {
                    if (i == maxRetries)
                        throw;

                    mLog.DebugFormat(
                        "The events storage for '{0}' cannot be accessed (retry: {1}). Error: {2}",
                        filePath, i, ex.Message);

                    Thread.Sleep(RETRY_WAIT);
                }
            }

            return null;
        }

        static string GetEventsFileName()
        {
            // For a pid string of 1234, this yields events.1234.dat.
            return EVENTS_FILE_NAME + ApplicationPid.GetPid() + EVENTS_FILE_EXT;
        }

        static string GetEventsFilePattern()
        {
            return EVENTS_FILE_NAME + "*" + EVENTS_FILE_EXT;
        }

        const int RETRY_WAIT = 20;
        public const string EVENTS_DIRECTORY = "events";
        const string EVENTS_FILE_NAME = "events.";
        const string EVENTS_FILE_EXT = ".dat";

        static readonly ILog mLog = LogManager.GetLogger("EventStorage");
    }
}
