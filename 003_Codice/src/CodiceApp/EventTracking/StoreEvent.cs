/*
 * Appends serialized events to the current process's events file. Async queues the write on the
 * pool and returns, and it skips the write when disabled. Sync writes on the caller's thread and
 * does not check the flag. The storage path falls back to the application path until
 * SetEventStoragePath is called.
 */
using System;
using System.IO;
using System.Threading;

using Codice.Client.Common.Threading;
using Codice.LogWrapper;

namespace CodiceApp.EventTracking
{
    public static class StoreEvent
    {
        public static bool IsDisabled
        {
            get { return mbIsDisabled; }
        }

        public static void Async(EventModel eventToSave)
        {
            if (mbIsDisabled)
                return;

            PlasticThreadPool.Run(new WaitCallback(SaveEvent), eventToSave);
        }

        public static void Sync(EventModel eventToSave)
        {
            SaveEvent(eventToSave);
        }

        public static void SetEventStoragePath(string eventStoragePath)
        {
            mEventStoragePath = eventStoragePath;
        }

        public static void Disable()
        {
            mbIsDisabled = true;
        }

        static void SaveEvent(object state)
        {
            EventModel eventToSave = (EventModel)state;
            string filePath = EventStorage.GetEventsFilePath(mEventStoragePath != null ? mEventStoragePath : Codice.Utils.ApplicationLocation.GetAppPath());

            try
            {
                // Makes ten write-only attempts with 20 ms pauses. Opening exclusively keeps a
                // sender from reading a half-written record.
                using (FileStream fs = EventStorage.GetFileStream(
                    filePath, FileAccess.Write, WRITER_MAX_RETRIES))
                using (BinaryWriter writer = new BinaryWriter(fs))
                {
                    // Append the data to the end of the file
                    writer.Seek(0, SeekOrigin.End);

                    EventModelSerialization.Serialize(eventToSave, writer);
                }
            }
            catch (Exception ex)
            {
                // A failed write loses that event, and nothing is rethrown.
                mLog.DebugFormat(
                    "The events for '{0}' cannot be saved. Error:{1}",
                    filePath, ex.Message);
            }
        }

        static bool mbIsDisabled = false;

        const int WRITER_MAX_RETRIES = 10;

        static readonly ILog mLog = LogManager.GetLogger("StoreEvent");
        static string mEventStoragePath;
    }
}
