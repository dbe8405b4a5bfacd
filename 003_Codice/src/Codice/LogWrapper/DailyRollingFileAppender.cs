/*
 * Writes log4net output to one file per calendar day, named from the base file name plus a
 * yyyyMMdd stamp, and keeps the folder trimmed. Each append compares event dates with the open
 * day. A change closes the file, opens that day's file, deletes files outside the retention window
 * and, when compression is on, queues older plain files. A background thread gzips queued files
 * after a five-minute delay; it shares the queue and the in-progress name with the logging side
 * under one lock. ActivateOptions must run first, and OnClose stops the thread.
 */
using log4net.Appender;
using log4net.Core;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Codice.LogWrapper
{
    [Obfuscation(Exclude = true)]
    internal class DailyRollingFileAppender : log4net.Appender.FileAppender
    {
        /// <summary>
        /// Day of the open file. It stays DateTime.MinValue until ActivateOptions sets today, and
        /// HandleRollover compares event dates against it.
        /// </summary>
        DateTime mCurrentDate = DateTime.MinValue;
        int mMaxDays = 3;
        /// <summary>
        /// Zero means ActivateOptions starts no compression thread.
        /// </summary>
        int mCompressLast = 0;
        bool mPreserveExtension = false;

        /// <summary>
        ///   The maximum number of files to retain in the log directory
        /// </summary>
        /// <remarks>
        ///   Files are deleted if they're greater than MaxFileCount or older than MaxDays. The effective minimum is 1 file.
        /// </remarks>
        public int MaxFileCount
        {
            // This reads and writes the same field as MaxDays, so setting either property changes
            // both.
            get { return mMaxDays; }
            set { mMaxDays = value <= 1 ? 1 : value; }
        }

        /// <summary>
        ///   The maximum number of days to retain log files
        /// </summary>
        /// <remarks>
        ///   Files are deleted if they're greater than MaxFileCount or older than MaxDays. The effective minimum is 1 day.
        /// </remarks>
        public int MaxDays
        {
            get { return mMaxDays; }
            set { mMaxDays = value <= 1 ? 1 : value; }
        }

        /// <summary>
        ///   The number of days to retain uncompressed log files
        /// </summary>
        /// <remarks>
        ///   Compressing files takes CPU time, which can affect performance when logging a lot. By default, the appender will compress files for the previous days. As files get older -- log rollover
        ///   will be less frequent, and compressing them becomes less of a CPU hit. But in debugging situations, we still might want log files to be uncompressed.
        /// </remarks>
        public int CompressLast
        {
            get { return mCompressLast; }
            set
            {
                // The upper bound is MaxDays as it stands when this is set. For example,
                // CompressLast 5 set before MaxDays 10 ends up as 3, the default.
                if (value < 0)
                    mCompressLast = 0;
                else if (value > mMaxDays)
                    mCompressLast = mMaxDays;
                else
                    mCompressLast = value;
            }
        }

        /// <summary>
        ///   Prevent the original log file's extension from being overwritten.
        /// </summary>
        /// <remarks>
        ///   Some tools put special meanings on filenames; e.g. Visual Studio will show GZipped files as binary. Because the Extension property is normally overwritten by the appender, we need to explicity
        ///   say we want to preserve whatever extension has already been applied.
        /// </remarks>
        public bool PreserveLogFileNameExtension
        {
            get { return mPreserveExtension; }
            set { mPreserveExtension = value; }
        }

        public override void ActivateOptions()
        {
            // The folder and name parts come from the configured File before File is replaced by
            // the dated path, so these steps must run in this order.
            mDirectoryInfo = new DirectoryInfo(Path.GetDirectoryName(global::log4net.Util.SystemInfo.ConvertToFullPath(File)));

            CalculateFileNameParts();

            mCurrentDate = DateTime.Today;
            // Without a preserved extension, a configured "app.log" becomes "app.log.yyyyMMdd" in
            // the same folder.
            this.File = LogfilePath.ForDate(mDirectoryInfo.FullName, mBaseFileName, mExtension, mCurrentDate);

            base.ActivateOptions();

            // Old files are pruned once at startup, not only on rollover.
            DeleteOldFiles();

            if (mCompressLast == 0)
                return;

            // The thread runs in the background at lowest priority and receives the token that
            // OnClose cancels.
            mCompressionThread = new Thread(CompressFilesThread);
            mCompressionThread.Name = "DailyRollingFileAppender.CompressFilesThread";
            mCompressionThread.Priority = ThreadPriority.Lowest;
            mCompressionThread.IsBackground = true;

            mCompressionThread.Start(mCancellationTokenSource.Token);
            // Queues older files already in the folder; none are compressed before the thread's
            // five-minute delay ends.
            EnqueueFilesToCompress();
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            // Rollover follows the event timestamp, not the clock, so a late event stamped
            // yesterday goes to yesterday's file.
            HandleRollover(loggingEvent.TimeStamp);
            base.Append(loggingEvent);
        }

        protected override void Append(LoggingEvent[] loggingEvents)
        {
            if (loggingEvents.Length == 0)
                return;

            // A batch from one day needs a single rollover check. Mixed batches are split so each
            // event lands in its own day's file.
            if (AreAllEventsFromTheSameDate(loggingEvents))
            {
                AppendEventsForDay(loggingEvents);
            }
            else
                AppendEventsForMultipleDays(loggingEvents);
        }

        protected override void OnClose()
        {
            if (mCompressionThread == null)
            {
                base.OnClose();
                return;
            }

            // Cancel and pulse under the lock so a thread blocked in Monitor.Wait wakes and sees
            // cancellation. Join can last about five seconds if an in-flight compression is
            // cancelled and the error path sleeps.
            lock (mSyncLock)
            {
                mCancellationTokenSource.Cancel();
                Monitor.Pulse(mSyncLock);
            }

            mCompressionThread.Join();
            base.OnClose();
        }

        static bool AreAllEventsFromTheSameDate(LoggingEvent[] loggingEvents)
        {
            if (loggingEvents.Length == 1)
                return true;

            var firstDay = loggingEvents[0].TimeStamp.Date;
            for (int i = 1; i < loggingEvents.Length; i++)
            {
                if (loggingEvents[i].TimeStamp.Date != firstDay)
                    return false;
            }

            return true;
        }

        void AppendEventsForDay(LoggingEvent[] loggingEvents)
        {
            HandleRollover(loggingEvents[0].TimeStamp);
            base.Append(loggingEvents);
        }

        void AppendEventsForMultipleDays(LoggingEvent[] loggingEvents)
        {
            // Sorts the caller's array in place so each day's events are contiguous. For example,
            // days A, B, A become A, A, B, giving two ranges instead of three.
            Array.Sort(loggingEvents, (x, y) => x.TimeStamp.CompareTo(y.TimeStamp));

            DateTime firstDay = loggingEvents[0].TimeStamp.Date;
            int startOfDay = 0;
            for (int i = 1; i < loggingEvents.Length; i++)
            {
                if (loggingEvents[i].TimeStamp.Date == firstDay)
                    continue;

                // Index i starts a new day, so the range [startOfDay, i) holds exactly one day.
                AppendEventRangeForDay(loggingEvents, startOfDay, i);
                startOfDay = i;
                firstDay = loggingEvents[i].TimeStamp.Date;
            }

            // Appends the last day, which the loop never reaches because it appends only when a
            // new day starts.
            AppendEventRangeForDay(loggingEvents, startOfDay, loggingEvents.Length);
        }

        void AppendEventRangeForDay(LoggingEvent[] loggingEvents, int startOfDay, int endOfDay)
        {
            // endOfDay is exclusive; for example, start 2 and end 5 copy three events.
            var rangeForDay = new LoggingEvent[endOfDay - startOfDay];
            Array.Copy(loggingEvents, startOfDay, rangeForDay, 0, rangeForDay.Length);

            AppendEventsForDay(rangeForDay);
        }

        void HandleRollover(DateTime timeStamp)
        {
            // An earlier date also counts as a change and reopens that day's file.
            if (timeStamp.Date == mCurrentDate)
                return;

            mCurrentDate = timeStamp.Date;
            CloseFile();
            // true opens the file in append mode, so returning to a day already written adds to
            // its file.
            OpenFile(LogfilePath.ForDate(mDirectoryInfo.FullName, mBaseFileName, mExtension, mCurrentDate), true);

            DeleteOldFiles();

            if (mCompressionThread != null)
                EnqueueFilesToCompress();
        }

        void DeleteOldFiles()
        {
            // Without a preserved extension this pattern also matches .gz archives. Their stamp
            // then fails to parse, so their last write time decides.
            FileInfo[] logfiles = mDirectoryInfo.GetFiles(mFilesPattern);

            // Keeps the current day and MaxDays-1 days before it. For example, MaxDays 3 on day D
            // keeps D-2, D-1 and D.
            var oldestAllowedDate = mCurrentDate.AddDays(1 - MaxDays);
            foreach (FileInfo file in logfiles)
            {
                if (LogfilePath.ExtractDate(file, mExtension) >= oldestAllowedDate)
                    continue;

                DeleteFile(file);
            }

            // Archives use the same cutoff; their date is read just before the extension plus .gz.
            FileInfo[] gzippedLogfiles = mDirectoryInfo.GetFiles(mFilesPattern + COMPRESSED_EXTENSION);
            var extension = mExtension + COMPRESSED_EXTENSION;
            foreach (FileInfo file in gzippedLogfiles)
            {
                if (LogfilePath.ExtractDate(file, extension) >= oldestAllowedDate)
                    continue;

                DeleteFile(file);
            }
        }

        void EnqueueFilesToCompress()
        {
            FileInfo[] logfiles = mDirectoryInfo.GetFiles(mFilesPattern);
            // Files dated before this cutoff are queued. For example, MaxDays 3 and CompressLast 1
            // on day D give D-1, so of the kept D-2, D-1 and D only D-2 is compressed.
            var olderThanDate = mCurrentDate.AddDays(-mMaxDays + mCompressLast + 1);
            foreach (FileInfo file in logfiles)
            {
                // Without a preserved extension the pattern ends in .* and returns existing
                // archives, which must not be compressed again.
                if (!mPreserveExtension && file.Name.EndsWith(COMPRESSED_EXTENSION))
                    continue;

                var date = LogfilePath.ExtractDate(file, mExtension);
                if (date >= olderThanDate)
                    continue;

                lock (mSyncLock)
                {
                    // Startup and every rollover rescan the folder, so names already queued or in
                    // progress are skipped.
                    if (mFilesToCompress.Contains(file.FullName) || file.FullName.Equals(mFileBeingCompressed))
                        continue;

                    mFilesToCompress.Enqueue(file.FullName);
                    Monitor.Pulse(mSyncLock);
                }
            }
        }

        void CompressFilesThread(object state)
        {
            var cancellationToken = (CancellationToken)state;

            // The delay is a wait on the lock, so a pulse from OnClose ends it early through the
            // cancellation check.
            DateTime quitOn = DateTime.UtcNow + TimeSpan.FromMinutes(5);
            // Sleep for 5 minutes
            while (DateTime.UtcNow < quitOn)
            {
                lock (mSyncLock)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // A pulse from EnqueueFilesToCompress also wakes the wait early, so the
                    // remaining time is recomputed and the wait resumes.
                    var remaining = quitOn - DateTime.UtcNow;
                    if (remaining < TimeSpan.Zero)
                        break;

                    Monitor.Wait(mSyncLock, remaining);
                }
            }

            while (true)
            {
                string valueTakenFromQueueBeforeExceptionThrown = null;
                try
                {
                    string queueValue;
                    lock (mSyncLock)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            return;

                        // When idle, the thread clears the in-progress name and blocks until a
                        // name or cancellation is pulsed.
                        if (mFilesToCompress.Count == 0)
                        {
                            mFileBeingCompressed = null;
                            Monitor.Wait(mSyncLock);
                            continue;
                        }

                        queueValue = mFilesToCompress.Dequeue();
                        // Recording the name keeps EnqueueFilesToCompress from queuing this file
                        // again while it is compressed outside the lock.
                        mFileBeingCompressed = queueValue;
                        valueTakenFromQueueBeforeExceptionThrown = queueValue;
                    }

                    // Compressing runs outside the lock so logging threads that enqueue files are
                    // not blocked.
                    Compress(queueValue, cancellationToken);

                    lock (mSyncLock)
                    {
                        mFileBeingCompressed = null;
                    }
                }
                catch
                {
                    // No matter what happens, we don't want the thread to crash
                    lock (mSyncLock)
                    {
                        mFileBeingCompressed = null;
                        if (valueTakenFromQueueBeforeExceptionThrown != null
                            // Since an exception was thrown before we successfully compressed the file we should re-add the file name to the queue
                            // so we retry compressing the file at a later date and prevent leaving a stray (uncompressed) log file lying on the drive.
                            && !mFilesToCompress.Contains(valueTakenFromQueueBeforeExceptionThrown))
                        {
                            mFilesToCompress.Enqueue(valueTakenFromQueueBeforeExceptionThrown);
                        }
                    }

                    // Backs off before retrying. The failed name went to the back of the queue, so
                    // other files are tried first.
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                }
            }
        }

        private static void Compress(string filePath, CancellationToken cancellationToken)
        {
            if (!System.IO.File.Exists(filePath))
                return;

            // Writing to a temporary name means a ".gz" name appears only for a complete archive.
            // A temp file left by an interrupted attempt is removed first.
            var gzippedTmpPath = filePath + COMPRESSED_EXTENSION + ".tmp";
            if (System.IO.File.Exists(gzippedTmpPath))
                System.IO.File.Delete(gzippedTmpPath);

            var gzippedFilePath = filePath + COMPRESSED_EXTENSION;
            // An existing archive ends the call and leaves the source file untouched.
            if (System.IO.File.Exists(gzippedFilePath))
                return;

            using (var sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var destinationStream = new FileStream(gzippedTmpPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var gzipStream = new GZipStream(destinationStream, CompressionLevel.Optimal))
            {
                byte[] pooledBuffer = ArrayPool<byte>.Shared.Rent(4 * 1024 * 1024); // 4 MBs

                try
                {
                    int count;
                    while ((count = sourceStream.Read(pooledBuffer, 0, pooledBuffer.Length)) > 0)
                    {
                        // Checked once per read of up to 4 MB; the thrown exception leaves the
                        // temp file for the next attempt to delete.
                        cancellationToken.ThrowIfCancellationRequested();
                        gzipStream.Write(pooledBuffer, 0, count);
                    }
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(pooledBuffer);
                }
            }

            System.IO.File.Move(gzippedTmpPath, gzippedFilePath);
            // The source is deleted only after the archive has its final name.
            System.IO.File.Delete(filePath);
        }

        private void DeleteFile(FileInfo file)
        {
            try
            {
                // Failures, such as a file in use, are ignored; the next cleanup scan tries again.
                file.Delete();
            }
            catch (Exception)
            { }
        }

        void CalculateFileNameParts()
        {
            // With PreserveLogFileNameExtension, "app.log" splits into base "app" and extension
            // ".log", so dated names become "app.yyyyMMdd.log". Otherwise the whole name is the
            // base and the extension is empty.
            mBaseFileName = PreserveLogFileNameExtension ? Path.GetFileNameWithoutExtension(File) : Path.GetFileName(File);
            mExtension = PreserveLogFileNameExtension ? Path.GetExtension(File) : string.Empty;
            mFilesPattern = CalculatePidPrefixAndSuffix(mBaseFileName, mExtension);
        }

        private static string CalculatePidPrefixAndSuffix(string baseFileName, string extension)
        {
            var pid = Process.GetCurrentProcess().Id.ToString();
            // The current process ID in the base name becomes a wildcard, so cleanup and
            // compression also match files of other process IDs. For example, base "app-1234"
            // under PID 1234 gives "app-*.*", and a name without the ID gives "app.*".
            var idx = baseFileName.IndexOf(pid);
            if (idx == -1)
                return baseFileName + ".*" + extension;
            return baseFileName.Substring(0, idx) + "*" + baseFileName.Substring(idx + pid.Length) + ".*" + extension;
        }

        private static class LogfilePath
        {
            private static string DATE_FORMAT = "yyyyMMdd";

            internal static string ForDate(string logDirectory, string baseFileName, string extension, DateTime timeStamp)
            {
                return Path.Combine(logDirectory, baseFileName + "." + timeStamp.ToString(DATE_FORMAT) + extension);
            }

            internal static DateTime ExtractDate(FileInfo file, string extension)
            {
                // Takes the eight characters just before the given extension, e.g.
                // "app.yyyyMMdd.log.gz" read with ".log.gz". If the stamp does not parse, the
                // file's last write time is used.
                var datestring = file.Name.Substring(file.Name.Length - extension.Length - DATE_FORMAT.Length, DATE_FORMAT.Length);
                try
                {
                    return DateTime.ParseExact(datestring, DATE_FORMAT, CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    return file.LastWriteTime;
                }
            }
        }

        const string COMPRESSED_EXTENSION = ".gz";
        /// <summary>
        /// Full paths waiting for compression. This queue and mFileBeingCompressed are guarded by
        /// mSyncLock.
        /// </summary>
        readonly Queue<string> mFilesToCompress = new Queue<string>();
        string mFileBeingCompressed = null;
        readonly object mSyncLock = new object();
        readonly CancellationTokenSource mCancellationTokenSource = new CancellationTokenSource();
        string mBaseFileName;
        string mFilesPattern;
        string mExtension;
        DirectoryInfo mDirectoryInfo;
        Thread mCompressionThread;
    }
}
