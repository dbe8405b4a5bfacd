/*
 * Tracks the sync state shown for a cloud drive: a paused flag, counters of running server and
 * workspace-list updates, the latest organization and workspace-list sync times, the workspace
 * syncs in progress, and the sync issues found per workspace. Worker threads wrap their work in
 * Start/End pairs, and each End must get the same object or counter its Start used, since only End
 * undoes the count or the queue entry. One workspace sync is exposed as current; syncs started
 * while it runs wait in a queue and take its place in start order. GetCurrentProgress gathers all
 * of this into one Progress value for display.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using static Codice.Client.BaseCommands.BuildProgressSpeedAndRemainingTime;
using Codice.Client.Common;
using Codice.Client.GameUI.Checkin;

namespace VcsTray.CloudDrive
{
    internal class SyncStatus
    {
        internal SyncStatus(bool isSyncPaused)
        {
            mIsSyncPaused = isSyncPaused;
        }

        internal void SetPausedState(bool isSyncPaused)
        {
            mIsSyncPaused = isSyncPaused;
        }

        internal bool IsSyncPaused()
        {
            return mIsSyncPaused;
        }

        internal void StartUpdatingServers()
        {
            // Interlocked keeps concurrent starts from different threads from losing counts;
            // IsUpdatingServers stays true until every Start has been matched by its End.
            System.Threading.Interlocked.Increment(ref mUpdateServersRunning);
        }

        internal void EndUpdatingServers()
        {
            System.Threading.Interlocked.Decrement(ref mUpdateServersRunning);
        }

        internal void StartUpdatingWorkspaceLists()
        {
            System.Threading.Interlocked.Increment(ref mUpdateWorkspaceListsRunning);
        }

        internal void EndUpdatingWorkspaceLists()
        {
            System.Threading.Interlocked.Decrement(ref mUpdateWorkspaceListsRunning);
        }

        internal bool IsSyncingWorkspaceContent()
        {
            WorkspaceProgress workspaceProgress;
            // The reference is read under the same lock that StartWorkspaceSync and
            // EndWorkspaceSync write it under; the stage check then runs outside it, under the
            // workspace's own lock.
            lock (mSyncLock)
            {
                workspaceProgress = mWorkspaceSyncInProgress;
            }

            // With no workspace sync running the reference is null and the result is false.
            return workspaceProgress?.IsSyncingWorkspaceContent() ?? false;
        }

        internal void SetLastOrganizationsSyncUtcDateTime(DateTime utcDateTime)
        {
            // Only moves forward: setting 10:00 after 10:05 was stored leaves 10:05.
            UpdateDateIfNewer(ref mLastOrganizationsSyncUtcTicks, utcDateTime);
        }

        internal DateTime GetLastOrganizationsSyncUtcDateTime()
        {
            // Gives DateTime.MinValue until a later time has been set.
            return ReadUtcDateTimeFromUtcTicks(ref mLastOrganizationsSyncUtcTicks);
        }

        internal void SetLastWorkspaceListSyncUtcDateTime(DateTime utcDateTime)
        {
            UpdateDateIfNewer(ref mLastWorkspaceListSyncUtcTicks, utcDateTime);
        }

        internal DateTime GetLastWorkspaceListSyncUtcDateTime()
        {
            return ReadUtcDateTimeFromUtcTicks(ref mLastWorkspaceListSyncUtcTicks);
        }

        internal WorkspaceProgress StartWorkspaceSync(string organization, string workspacePath)
        {
            // Workspace syncs share the server-update counter, so IsUpdatingServers is also true
            // while any workspace sync runs; EndWorkspaceSync decrements it.
            System.Threading.Interlocked.Increment(ref mUpdateServersRunning);

            WorkspaceProgress workspaceProgress = new WorkspaceProgress(organization, workspacePath);
            lock (mSyncLock)
            {
                // The first sync to start becomes the one exposed through GetCurrentProgress.
                if (mWorkspaceSyncInProgress == null)
                {
                    mWorkspaceSyncInProgress = workspaceProgress;
                }
                else
                {
                    // In case another workspace sync is already running, this workspace is enqueued so we can deal with several workspaces sync at the same time
                    mParallelWorkspaceSyncsInProgress.Enqueue(workspaceProgress);
                }
            }
            return workspaceProgress;
        }

        internal void EndWorkspaceSync(WorkspaceProgress workspaceProgress)
        {
            // The counter is decremented before the lock and whether or not the object is found
            // below.
            System.Threading.Interlocked.Decrement(ref mUpdateServersRunning);

            lock (mSyncLock)
            {
                // Matched by reference, so the caller must pass the exact object
                // StartWorkspaceSync returned.
                if (mWorkspaceSyncInProgress == workspaceProgress)
                {
                    if (mParallelWorkspaceSyncsInProgress.Count > 0)
                    {
                        // Another workspace is waiting to sync. The first one is dequeued, so its status can be shown 
                        mWorkspaceSyncInProgress = mParallelWorkspaceSyncsInProgress.Dequeue();
                    }
                    else
                    {
                        mWorkspaceSyncInProgress = null;
                    }
                }
                else
                {
                    // The object is taken to be queued; it must not have been ended already,
                    // because Dequeue on an empty queue throws InvalidOperationException.
                    WorkspaceProgress workspaceInProgress = mParallelWorkspaceSyncsInProgress.Dequeue();
                    if (workspaceInProgress == workspaceProgress)
                    {
                        // The first waiting workspace has finished, it is removed
                        return;
                    }

                    // The workspace that has finished is not the first one, so it is removed keeping the order
                    Queue<WorkspaceProgress> workspaceSyncsToSave =
                        new Queue<WorkspaceProgress>(mParallelWorkspaceSyncsInProgress.Count -1);

                    // Removes one object and keeps the others in order: with queue [A, B, C] and B
                    // ending, A is kept, B skipped, C kept, and [A, C] is put back. If the object
                    // is not found, every entry is put back unchanged.
                    workspaceSyncsToSave.Enqueue(workspaceInProgress);
                    while (mParallelWorkspaceSyncsInProgress.Count > 0)
                    {
                        workspaceInProgress = mParallelWorkspaceSyncsInProgress.Dequeue();
                        if (workspaceInProgress == workspaceProgress)
                        {
                            continue;
                        }

                        workspaceSyncsToSave.Enqueue(workspaceInProgress);
                    }

                    while (workspaceSyncsToSave.Count > 0)
                    {
                        mParallelWorkspaceSyncsInProgress.Enqueue(workspaceSyncsToSave.Dequeue());
                    }
                }
            }
        }

        internal void CleanWorkspaceSyncIssues(WorkspaceInfo wkInfo)
        {
            // Does nothing when the workspace has no entry.
            mSyncIssuesByWorkspace.TryRemove(wkInfo, out _);
        }

        internal void UpdateWorkspaceSyncIssues(WorkspaceInfo wkInfo, WorkspaceSyncIssues wkSyncIssues)
        {
            // The old entry is always dropped, and an entry is only added when it has issues, so
            // the dictionary count equals the number of workspaces with issues; a reader may
            // briefly see no entry between the remove and the add.
            mSyncIssuesByWorkspace.TryRemove(wkInfo, out _);
            if (!wkSyncIssues.HasIssues())
                return;

            mSyncIssuesByWorkspace.TryAdd(wkInfo, wkSyncIssues);
        }

        internal Progress GetCurrentProgress()
        {
            WorkspaceProgress workspaceProgress;
            lock (mSyncLock)
            {
                workspaceProgress = mWorkspaceSyncInProgress;
            }

            // Each field is read on its own, so the values are not one atomic snapshot; the
            // counters use Volatile.Read because they are written with Interlocked on other
            // threads.
            return new Progress(
                mIsSyncPaused,
                System.Threading.Volatile.Read(ref mUpdateServersRunning) > 0,
                System.Threading.Volatile.Read(ref mUpdateWorkspaceListsRunning) > 0,
                mSyncIssuesByWorkspace.Count,
                workspaceProgress);
        }

        internal List<KeyValuePair<WorkspaceInfo, WorkspaceSyncIssues>> GetWorkspacesSyncIssues()
        {
            // ToList copies the concurrent dictionary so the sort does not touch it; the result is
            // ordered by workspace client path, ignoring case.
            List<KeyValuePair<WorkspaceInfo, WorkspaceSyncIssues>> ret = mSyncIssuesByWorkspace.ToList();
            ret.Sort(mWorkspaceSyncIssuesWkPathComparer);
            return ret;
        }

        /// <summary>
        /// Holds the checkin operation, its progress, and a ProgressData started when uploading
        /// began; Empty has all three null.
        /// </summary>
        internal struct UploadStatus
        {
            internal readonly IPartialCheckinOperation CheckinOperation;
            internal readonly CheckinProgress CheckinProgress;
            internal readonly ProgressData ProgressData;

            internal UploadStatus(
                IPartialCheckinOperation checkinOperation, 
                CheckinProgress checkinProgress, 
                ProgressData progressData)
            {
                CheckinOperation = checkinOperation;
                CheckinProgress = checkinProgress;
                ProgressData = progressData;
            }

            internal bool IsEmpty()
            {
                // True when all three fields equal Empty's, which are all null.
                return CheckinOperation == Empty.CheckinOperation
                    && CheckinProgress == Empty.CheckinProgress
                    && ProgressData == Empty.ProgressData;
            }

            internal static readonly UploadStatus Empty = new UploadStatus(null, null, null);
        }

        /// <summary>
        /// Value returned by GetCurrentProgress; the flags and count are fixed when it is built,
        /// while WorkspaceProgress is a live reference.
        /// </summary>
        internal struct Progress
        {
            internal readonly bool IsSyncPaused;
            internal readonly bool IsUpdatingServers;
            internal readonly bool IsUpdatingWorkspaceLists;
            internal readonly int WorkspaceWithSyncIssuesCount;
            internal readonly WorkspaceProgress WorkspaceProgress;

            internal bool IsSyncingWorkspaceContent
            {
                get
                {
                    // Asks the referenced workspace at call time, so the result can differ from
                    // when the Progress was built.
                    return WorkspaceProgress != null && WorkspaceProgress.IsSyncingWorkspaceContent();
                }
            }

            internal Progress(
                bool isSyncPaused,
                bool isUpdatingServers,
                bool isUpdatingWorkspaceLists,
                int workspaceWithSyncIssuesCount,
                WorkspaceProgress workspaceProgress)
            {
                IsSyncPaused = isSyncPaused;
                IsUpdatingServers = isUpdatingServers;
                IsUpdatingWorkspaceLists = isUpdatingWorkspaceLists;
                WorkspaceWithSyncIssuesCount = workspaceWithSyncIssuesCount;
                WorkspaceProgress = workspaceProgress;
            }
        }

        /// <summary>
        /// Waiting is the stage a new WorkspaceProgress starts in.
        /// </summary>
        internal enum Stage
        {
            Waiting,
            CalculatingIncomingChanges,
            Downloading,
            SearchingLocalChanges,
            Uploading
        }

        /// <summary>
        /// Current stage of one workspace sync, with download progress only while Downloading and
        /// an upload status only while Uploading; each setter changes the stage and both of these
        /// under one lock, so a reader never sees them out of step.
        /// </summary>
        internal class WorkspaceProgress
        {
            internal readonly string OrganizationName;
            internal readonly string WorkspacePath;

            internal UploadStatus UploadStatus
            {
                get
                {
                    lock (mSyncLock)
                    {
                        return mUploadStatus;
                    }
                }
            }

            internal Stage Stage
            {
                get
                {
                    lock (mSyncLock)
                    {
                        return mStage;
                    }
                }
            }

            internal bool IsSyncingWorkspaceContent()
            {
                lock (mSyncLock)
                {
                    return mStage == Stage.Uploading || mStage == Stage.Downloading;
                }
            }

            public WorkspaceProgress(string organizationName, string workspacePath)
            {
                OrganizationName = organizationName;
                WorkspacePath = workspacePath;
            }

            internal bool IsOperationRunning()
            {
                lock (mSyncLock)
                {
                    // An operation counts as running when download progress is held or the upload
                    // status is not empty.
                    return mUpdateProgress != null || !mUploadStatus.IsEmpty();
                }
            }

            /// <summary>
            /// Null unless downloading; otherwise the download progress is turned into display text
            /// and a percentage.
            /// </summary>
            internal PlasticGui.WorkspaceWindow.ProgressData GetDownloadStatus()
            {
                lock (mSyncLock)
                {
                    if (mUpdateProgress == null)
                    {
                        return null;
                    }

                    return GetDownloadProgressData.FromUpdateProgress(mUpdateProgress);
                }
            }

            internal void SetUploadingStage(IPartialCheckinOperation checkinOperation, CheckinProgress checkinProgress)
            {
                lock (mSyncLock)
                {
                    mStage = Stage.Uploading;
                    mUploadStatus = new UploadStatus(
                        checkinOperation, checkinProgress, new ProgressData(DateTime.Now));
                    mUpdateProgress = null;
                }
            }

            internal void SetDownloadingStage(UpdateProgress updateProgress)
            {
                lock (mSyncLock)
                {
                    mStage = Stage.Downloading;
                    mUpdateProgress = updateProgress;
                    mUploadStatus = UploadStatus.Empty;
                }
            }

            internal void SetWaitingStage()
            {
                SetStageWithoutOperation(Stage.Waiting);
            }

            internal void SetSearchingLocalChangesStage()
            {
                SetStageWithoutOperation(Stage.SearchingLocalChanges);
            }

            internal void SetCalculatingRemoteChangesStage()
            {
                SetStageWithoutOperation(Stage.CalculatingIncomingChanges);
            }

            void SetStageWithoutOperation(Stage stage)
            {
                lock (mSyncLock)
                {
                    mStage = stage;
                    mUploadStatus = UploadStatus.Empty;
                    mUpdateProgress = null;
                }
            }

            UploadStatus mUploadStatus;
            UpdateProgress mUpdateProgress;

            readonly object mSyncLock = new object();

            Stage mStage = Stage.Waiting;
        }

        /// <summary>
        /// Holds either one monitor issue or lists of download and upload issues, with the time it
        /// was last updated.
        /// </summary>
        internal struct WorkspaceSyncIssues
        {
            internal readonly DateTime LastUpdateTimeUtc;
            internal readonly ErrorMessage MonitorIssue;
            internal readonly List<ErrorMessage> DownloadIssues;
            internal readonly List<ErrorMessage> UploadIssues;

            internal bool HasIssues()
            {
                return GetIssuesCount() > 0;
            }

            internal bool HasMonitorIssue()
            {
                return MonitorIssue != null;
            }

            internal bool HasDownloadIssues()
            {
                return GetDownloadIssuesCount() > 0;
            }

            internal bool HasUploadIssues()
            {
                return GetUploadIssuesCount() > 0;
            }

            internal int GetIssuesCount()
            {
                // A monitor issue counts as one and hides the lists: a monitor issue plus 3
                // download issues gives 1.
                return MonitorIssue != null ? 1 : GetDownloadIssuesCount() + GetUploadIssuesCount();
            }

            internal static WorkspaceSyncIssues BuildForMonitorIssue(DateTime lastUpdateTimeUtc, ErrorMessage monitorIssue)
            {
                return new WorkspaceSyncIssues(lastUpdateTimeUtc, monitorIssue, null, null);
            }

            internal static WorkspaceSyncIssues BuildForOperationIssues(
                DateTime lastUpdateTimeUtc, List<ErrorMessage> downloadIssues, List<ErrorMessage> uploadIssues)
            {
                // Null and empty lists both count as no issues; the result then has all-null
                // fields, HasIssues is false, and UpdateWorkspaceSyncIssues stores nothing.
                bool isThereDownloadIssues = downloadIssues != null && downloadIssues.Count > 0;
                bool isThereUploadIssues = uploadIssues != null && uploadIssues.Count > 0;
                if (!isThereDownloadIssues && !isThereUploadIssues)
                {
                    return new WorkspaceSyncIssues(lastUpdateTimeUtc, null, null, null);
                }

                // The caller's lists are sorted in place by path, ignoring case, and kept by
                // reference in the result.
                if (isThereDownloadIssues)
                    downloadIssues.Sort(mPathComparer);

                if (isThereUploadIssues)
                    uploadIssues.Sort(mPathComparer);

                return new WorkspaceSyncIssues(lastUpdateTimeUtc, null, downloadIssues, uploadIssues);
            }

            WorkspaceSyncIssues(
                DateTime lastUpdateTimeUtc, 
                ErrorMessage monitorIssue,
                List<ErrorMessage> downloadIssues,
                List<ErrorMessage> uploadIssues)
            {
                LastUpdateTimeUtc = lastUpdateTimeUtc;
                MonitorIssue = monitorIssue;
                DownloadIssues = downloadIssues;
                UploadIssues = uploadIssues;
            }

            int GetDownloadIssuesCount()
            {
                return DownloadIssues == null ? 0 : DownloadIssues.Count;
            }

            int GetUploadIssuesCount()
            {
                return UploadIssues == null ? 0 : UploadIssues.Count;
            }

            class ErrorMessagePathComparer : IComparer<ErrorMessage>
            {
                int IComparer<ErrorMessage>.Compare(ErrorMessage x, ErrorMessage y)
                {
                    return string.Compare(x.Path, y.Path, StringComparison.InvariantCultureIgnoreCase);
                }
            }

            static readonly ErrorMessagePathComparer mPathComparer = new ErrorMessagePathComparer();
        }

        static class GetDownloadProgressData
        {
            /// <summary>
            /// Builds the download text shown for a workspace; a null progress gives empty Status
            /// and Details.
            /// </summary>
            internal static PlasticGui.WorkspaceWindow.ProgressData FromUpdateProgress(UpdateProgress progress)
            {
                PlasticGui.WorkspaceWindow.ProgressData downloadStatus = new PlasticGui.WorkspaceWindow.ProgressData();

                if (progress == null)
                {
                    downloadStatus.Status = string.Empty;
                    downloadStatus.Details = string.Empty;
                    return downloadStatus;
                }

                downloadStatus.Status = string.Format(
                    "Downloaded {0} of {1} ({2} of {3} files to download)",
                    SizeConverter.ConvertToSizeString(progress.DownloadedSize),
                    SizeConverter.ConvertToSizeString(progress.SizeToDownload),
                    progress.DownloadedFiles,
                    progress.FilesToDownload);

                // The percentage comes from downloaded bytes against bytes to download.
                downloadStatus.ProgressValue = PlasticGui.WorkspaceWindow.GetProgressBarPercent.ForTransfer(
                    progress.DownloadedSize,
                    progress.SizeToDownload);

                if (string.IsNullOrEmpty(progress.CurrentFile))
                {
                    downloadStatus.Details = string.Empty;
                    return downloadStatus;
                }

                // A rooted CurrentFile is shown by its file name and size; any other non-empty
                // CurrentFile is put into the block message as the number of files.
                if (System.IO.Path.IsPathRooted(progress.CurrentFile))
                {
                    downloadStatus.Details = string.Format(
                        "Downloading file {0} ({1})",
                        System.IO.Path.GetFileName(progress.CurrentFile),
                        SizeConverter.ConvertToSizeString(progress.CurrentSize));

                    return downloadStatus;
                }

                downloadStatus.Details = string.Format(
                    "Downloading block of {0} files ({1})",
                    progress.CurrentFile,
                    SizeConverter.ConvertToSizeString(progress.CurrentSize));
                return downloadStatus;
            }
        }

        /// <summary>
        /// Orders issue entries by workspace client path, ignoring case.
        /// </summary>
        class WorkspaceSyncIssuesWkPathComparer : IComparer<KeyValuePair<WorkspaceInfo, WorkspaceSyncIssues>>
        {
            int IComparer<KeyValuePair<WorkspaceInfo, WorkspaceSyncIssues>>.Compare(KeyValuePair<WorkspaceInfo, WorkspaceSyncIssues> x, KeyValuePair<WorkspaceInfo, WorkspaceSyncIssues> y)
            {
                return string.Compare(x.Key.ClientPath, y.Key.ClientPath, StringComparison.InvariantCultureIgnoreCase);
            }
        }

        static DateTime ReadUtcDateTimeFromUtcTicks(ref long storedUtcTicks)
        {
            // The unset value comes back as DateTime.MinValue with unspecified kind; any other
            // value is marked UTC.
            long ticks = System.Threading.Interlocked.Read(ref storedUtcTicks);
            return ticks == DateTime.MinValue.Ticks
                ? DateTime.MinValue
                : new DateTime(ticks, DateTimeKind.Utc);
        }

        static void UpdateDateIfNewer(ref long storedUtcTicks, DateTime utcDateTime)
        {
            // The ticks are stored as given with no conversion, so callers must pass UTC times.
            long newTicks = utcDateTime.Ticks;
            long storedTicks = System.Threading.Interlocked.Read(ref storedUtcTicks);

            // Compare-and-swap loop: with 100 stored and 150 new, the exchange succeeds; if
            // another thread wrote 120 first, the loop retries against 120; if it wrote 200, the
            // loop ends because 150 is not newer.
            while (newTicks > storedTicks)
            {
                // CompareExchange returns the value stored before it actually performed the exchange.
                long exchangedValue = System.Threading.Interlocked.CompareExchange(
                    ref storedUtcTicks, newTicks, storedTicks);

                // the exchange went ok, so the value has been updated 
                if (exchangedValue == storedTicks)
                    break;

                storedTicks = exchangedValue;
            }
        }

        static readonly WorkspaceSyncIssuesWkPathComparer mWorkspaceSyncIssuesWkPathComparer = new WorkspaceSyncIssuesWkPathComparer();

        /// <summary>
        /// Volatile so a pause set on one thread is seen by readers on others.
        /// </summary>
        volatile bool mIsSyncPaused;
        /// <summary>
        /// Changed only through Interlocked; a value above zero means at least one update is
        /// running.
        /// </summary>
        int mUpdateServersRunning = 0;
        int mUpdateWorkspaceListsRunning = 0;
        /// <summary>
        /// DateTime.MinValue ticks means no sync has been recorded.
        /// </summary>
        long mLastOrganizationsSyncUtcTicks = DateTime.MinValue.Ticks;
        long mLastWorkspaceListSyncUtcTicks = DateTime.MinValue.Ticks;

        /// <summary>
        /// Guards the current workspace sync and the waiting queue.
        /// </summary>
        readonly object mSyncLock = new object();
        WorkspaceProgress mWorkspaceSyncInProgress = null;
        /// <summary>
        /// Syncs started while another is current, in start order.
        /// </summary>
        Queue<WorkspaceProgress> mParallelWorkspaceSyncsInProgress = new Queue<WorkspaceProgress>();

        readonly ConcurrentDictionary<WorkspaceInfo, WorkspaceSyncIssues> mSyncIssuesByWorkspace = new ConcurrentDictionary<WorkspaceInfo, WorkspaceSyncIssues>();
    }
}
