/*
 * Runs downloads on a fixed number of pool threads that take work from one shared queue.
 * DownloadSegment and DownloadSmallFiles start the workers on first use and enqueue a big-file
 * segment or a batch of small files. Each worker copies the caller's credentials, organization and
 * web UI call state onto its own thread, then dequeues until told to finish. Worker exceptions are
 * stored rather than thrown, and surface on the next enqueue or in WaitToFinish, which stops the
 * workers and waits for them. After WaitToFinish, the next enqueue starts new workers.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using PlasticPipe.Server;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Client.BaseCommands.Download;

namespace Codice.Client.BaseCommands.Download
{
    internal class DownloaderThreadPool
    {
        internal DownloaderThreadPool(
            IDownloader downloader,
            short maxThreads,
            Credentials credentials,
            string organization)
        {
            mDownloader = downloader;
            mMaxThreads = maxThreads;
            mCredentials = credentials;
            mOrganization = organization;

            PlasticMethodCall plasticMethodCall;
            // Captured on the constructing thread because method call registration is per thread;
            // workers repeat the registration on their own threads.
            if (CallLog.TryGetMethodCallRegisteredOnCurrentThread(out plasticMethodCall))
                mbIsWebUiCall = plasticMethodCall.IsWebUICall;

            mLog.InfoFormat("DownloaderThreadPool initialized with {0} max threads",
                maxThreads);
        }

        internal void DownloadSegment(DownloadSegmentInfo segment)
        {
            // A stored worker failure stops all workers and is rethrown here but kept, so later
            // calls keep throwing until WaitToFinish clears it.
            CheckException(false);

            if (segment.IsNull)
                return;

            // Holding mThreadsLock keeps worker startup and enqueueing from interleaving with
            // EndDownloadThreads.
            lock (mThreadsLock)
            {
                SafeInitializeThreads();
                AddPendingToDownload(DownloadInfo.BuildFromSegment(segment));
            }
        }

        internal void DownloadSmallFiles(DownloadFileInfo[] smallFiles)
        {
            CheckException(false);

            if (smallFiles == null || smallFiles.Length == 0)
                return;

            lock (mThreadsLock)
            {
                SafeInitializeThreads();
                AddPendingToDownload(DownloadInfo.BuildFromSmallFiles(smallFiles));
            }
        }

        internal void WaitToFinish()
        {
            EndDownloadThreads();
            CheckException(true);
        }

        void SafeInitializeThreads()
        {
            if (mbAreThreadsInitialized)
                return;

            // Cleared so new workers do not exit at once after an earlier WaitToFinish.
            mbIsFinished = false;
            for (int i = 0; i < mMaxThreads; i++)
                ThreadPool.QueueUserWorkItem(DownloadThread);

            mbAreThreadsInitialized = true;
        }

        void DownloadThread(object state)
        {
            PlasticMethodCall plasticMethodCall = null;
            try
            {
                CmCallContext.Current.SetCredentials(mCredentials);
                CmCallContext.Current.SetOrganization(mOrganization);
                CmCallContext.Current.SetFullVersion(mAssemblyVersion);

                if (mbIsWebUiCall)
                {
                    plasticMethodCall = CallLog.StartWebUiReadOnlyMethod(
                        "GetObjectData",
                        "127.0.0.1",
                        System.Net.IPAddress.Loopback);
                    CallLog.RegisterMethodCallOnCurrentThread(plasticMethodCall);
                }

                while (true)
                {
                    DownloadInfo info = Dequeue();
                    // Dequeue returns the NULL item only once finishing was requested and the
                    // queue is empty.
                    if (info.IsNull)
                        return;

                    if (info.IsSegment)
                    {
                        LaunchDownloadToSegment(info.Segment);
                        continue;
                    }

                    LaunchDownloadToSmallFiles(info.SmallFiles);
                }
            }
            finally
            {
                if (mbIsWebUiCall && plasticMethodCall != null)
                {
                    CallLog.UnregisterMethodCallFromCurrentThread();
                    CallLog.EndMethod(
                        plasticMethodCall, 0, 0, 0, 0, 0, 0, 0);
                }

                // Released in finally, so EndDownloadThreads is signalled even if a worker throws.
                mFinishLock.Release();

                CmCallContext.Current.Clean();
            }
        }

        void LaunchDownloadToSegment(DownloadSegmentInfo segment)
        {
            int timerValue = StatTimer.GetTime();
            try
            {
                try
                {
                    // Raw mode (Size of -1) goes through DownloadRawFile; other files go through
                    // DownloadBigFileSegment.
                    if (!segment.File.IsRawMode)
                        mDownloader.DownloadBigFileSegment(segment);
                    else
                        mDownloader.DownloadRawFile(segment);
                }
                catch (Exception ex)
                {
                    // Only the last failure is kept; earlier ones are overwritten.
                    SetException(ex);
                }
            }
            finally
            {
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerBigFile,
                    timerValue);
            }
        }

        void LaunchDownloadToSmallFiles(DownloadFileInfo[] smallFiles)
        {
            int timerValue = StatTimer.GetTime();
            try
            {
                try
                {
                    mDownloader.DownloadToSmallFiles(smallFiles);
                }
                catch (Exception ex)
                {
                    SetException(ex);
                }
            }
            finally
            {
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerSmallFile,
                    timerValue);
            }
        }

        DownloadInfo Dequeue()
        {
            lock (mFilesToDownload)
            {
                while (true)
                {
                    // Pending items are checked before the finish flag, so queued work is drained
                    // before workers exit.
                    if (mFilesToDownload.Count > 0)
                        return mFilesToDownload.Dequeue();

                    if (mbIsFinished)
                        return DownloadInfo.NULL;

                    Monitor.Wait(mFilesToDownload);
                }
            }
        }

        void EndDownloadThreads()
        {
            lock (mThreadsLock)
            {
                if (!mbAreThreadsInitialized)
                    return;

                lock (mFilesToDownload)
                {
                    mbIsFinished = true;
                    Monitor.PulseAll(mFilesToDownload);
                }

                // Waits while holding mThreadsLock; the count passed matches the one Release each
                // of the mMaxThreads workers makes on exit.
                mFinishLock.Enter(mMaxThreads);

                mbAreThreadsInitialized = false;
            }
        }

        void AddPendingToDownload(DownloadInfo info)
        {
            lock (mFilesToDownload)
            {
                mFilesToDownload.Enqueue(info);
                Monitor.Pulse(mFilesToDownload);
            }
        }

        void CheckException(bool bCleanException)
        {
            Exception exception = null;
            lock (mExceptionLock)
            {
                if (mException == null)
                    return;

                exception = mException;

                // Only WaitToFinish passes true, so only it clears the stored exception.
                if (bCleanException)
                    mException = null;
            }

            // Returns at once if the workers were already stopped.
            EndDownloadThreads();

            throw exception;
        }

        void SetException(Exception ex)
        {
            lock (mExceptionLock)
            {
                mException = ex;
            }
        }

        /// <summary>
        /// A queue item carries either a segment or a small-file batch; an item with neither tells
        /// a worker to stop.
        /// </summary>
        struct DownloadInfo
        {
            internal readonly DownloadSegmentInfo Segment;
            internal readonly DownloadFileInfo[] SmallFiles;

            internal bool IsSegment { get { return !Segment.IsNull; } }

            internal bool IsNull
            {
                get { return SmallFiles == null && Segment.IsNull; }
            }

            internal static DownloadInfo BuildFromSmallFiles(
                DownloadFileInfo[] smallFiles)
            {
                return new DownloadInfo(smallFiles, DownloadSegmentInfo.NULL);
            }

            internal static DownloadInfo BuildFromSegment(
                DownloadSegmentInfo segment)
            {
                return new DownloadInfo(null, segment);
            }

            DownloadInfo(
                DownloadFileInfo[] smallFiles,
                DownloadSegmentInfo segment)
            {
                SmallFiles = smallFiles;
                Segment = segment;
            }

            internal static readonly DownloadInfo NULL =
                new DownloadInfo(null, DownloadSegmentInfo.NULL);
        }

        readonly Queue<DownloadInfo> mFilesToDownload =
            new Queue<DownloadInfo>();

        readonly object mThreadsLock = new object();
        readonly object mExceptionLock = new object();

        bool mbAreThreadsInitialized = false;
        volatile bool mbIsFinished = false;

        /// <summary>
        /// Starts at zero; each exiting worker releases it once.
        /// </summary>
        readonly Semaphore mFinishLock = new Semaphore(0);

        readonly short mMaxThreads;
        readonly IDownloader mDownloader;
        Exception mException;

        readonly Credentials mCredentials;
        readonly string mOrganization;
        readonly bool mbIsWebUiCall;

        static readonly ILog mLog = LogManager.GetLogger("FileDownloader");

        /// <summary>
        /// The minor revision of this assembly's version, set as the full version on each worker's
        /// call context.
        /// </summary>
        static short mAssemblyVersion =
            typeof(DownloaderThreadPool).Assembly.GetName().Version.MinorRevision;
    }
}
