/*
 * Uploads stored event files through IRestApi.PutEvents. SendAllEventsWithRetries walks every
 * events file it finds. The other two entry points handle only the current process's file, trying
 * 15 times or once to open it. After a successful send, the current file is emptied and kept, and
 * any other file is deleted.
 */
using System;
using System.IO;

using Codice.LogWrapper;

namespace CodiceApp.EventTracking
{
    public static class EventSender
    {
        /// <summary>
        /// Returns whether the server accepted the stream. False leaves the file untouched for a
        /// later attempt.
        /// </summary>
        public interface IRestApi
        {
            bool PutEvents(Stream eventsStream);
        }

        public static void SendAllEventsWithRetries(
            IRestApi restApi,
            string eventStoragePath)
        {
            string currentFile = EventStorage.GetEventsFilePath(
                eventStoragePath);

            foreach (string eventsFilePath in
                EventStorage.GetEventsFilePathList(eventStoragePath))
            {
                // Files left by other process ids are deleted after sending rather than truncated.
                bool isCurrentEventsFile =
                    string.Equals(
                        eventsFilePath, currentFile);

                DoSendEvents(
                    restApi, eventsFilePath, isCurrentEventsFile,
                    READER_MAX_RETRIES);
            }
        }

        public static void SendEventsWithRetries(
            IRestApi restApi,
            string eventStoragePath)
        {
            DoSendEvents(
                restApi,
                EventStorage.GetEventsFilePath(eventStoragePath),
                true,
                EventSender.READER_MAX_RETRIES);
        }

        public static void SendEventsWithoutRetries(
            IRestApi restApi,
            string eventStoragePath)
        {
            DoSendEvents(
                restApi,
                EventStorage.GetEventsFilePath(eventStoragePath),
                true,
                EventSender.READER_NO_RETRIES);
        }

        static void DoSendEvents(
            IRestApi restApi, string eventsFilePath,
            bool isCurrentEventsFile,
            int readerMaxRetries)
        {
            if (!File.Exists(eventsFilePath))
                return;

            try
            {
                // Opens the file exclusively for reading and writing. With 15 tries and 20 ms
                // pauses between them, a busy file is waited on for about 280 ms before the open
                // throws.
                using (FileStream fs = EventStorage.GetFileStream(
                    eventsFilePath,
                    FileAccess.Read | FileAccess.Write,
                    readerMaxRetries))
                {
                    if (!restApi.PutEvents(fs))
                        return;

                    // The current file stays in place, emptied, so this process can keep appending
                    // to it.
                    if (isCurrentEventsFile)
                    {
                        // Truncate
                        fs.SetLength(0);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.DebugFormat(
                    "The events for '{0}' cannot be sent. Error: {1}",
                    eventsFilePath, ex.Message);
            }

            // Reached after a successful send of another process's file, and also after any
            // exception has been logged. A failed open or send therefore removes the file too.
            TryDeleteEventsFile(eventsFilePath);
        }

        static void TryDeleteEventsFile(string eventsFilePath)
        {
            try
            {
                File.Delete(eventsFilePath);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat(
                    "The events file '{0}' cannot be deleted. Error: {1}",
                    eventsFilePath, ex.Message);
            }
        }

        const int READER_NO_RETRIES = 1;
        const int READER_MAX_RETRIES = 15;
        static readonly ILog mLog = LogManager.GetLogger("EventSender");
    }
}
