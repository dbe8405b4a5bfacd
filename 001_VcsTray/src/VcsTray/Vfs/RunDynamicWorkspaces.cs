/*
 * Keeps one mounted virtual drive per dynamic workspace listed in a workspaces file. In auto mode
 * it starts every listed workspace, then a background thread polls the file's write time. On each
 * change it refills the shared workspace dictionary and lets `Reload` diff it against the running
 * drives. `Reload` stops removed or moved drives, starts new ones, and purges storage of deleted
 * workspaces through a second file. Single-workspace mode starts one drive and no thread.
 * `mDrives` is swapped and read under `mSyncLock`, which also carries the wait/pulse handshake
 * between `Stop` and the loop. As an `IFindFileSystem`, the class also answers path lookups from
 * the drives it builds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.WorkspaceServer;
using Codice.LogWrapper;

using VcsTray.Vfs.Gui;
using VcsTray.Vfs.Ml;
using VcsTray.Vfs.Writable.SharedCache;

namespace VcsTray.Vfs
{
    internal class RunDynamicWorkspaces : IFindFileSystem
    {
        internal RunDynamicWorkspaces(
            FileCache sharedCache,
            BuildPlasticFsDrive buildDrive,
            GenerateMlBindings generateMlBindings,
            TrainPredictionEngines trainPredictionEngines,
            bool enableDefenderExclusions,
            IShowNotification showNotification,
            PingEventLoop.IServiceLifecycleListener serviceLifecycleListener)
        {
            mSharedCache = sharedCache;
            mBuildDrive = buildDrive;
            mGenerateMlBindings = generateMlBindings;
            mTrainPredictionEngines = trainPredictionEngines;
            mEnableDefenderExclusions = enableDefenderExclusions;
            mShowNotification = showNotification;
            mServiceLifecycleListener = serviceLifecycleListener;
        }

        /// <summary>
        /// Must run before any reload can happen, because it creates the file wrappers and the
        /// thread that use them.
        /// </summary>
        internal void StartForAutoMode(
            string workspacesFilePath,
            string deletedWorkspacesFilePath,
            TimeSpan reloadTime,
            IShowNotification showNotification)
        {
            mWorkspacesFile = new PlasticWorkspacesFile(workspacesFilePath);
            mDeletedWorkspacesFile = new DeletedWorkspacesFile(deletedWorkspacesFilePath);
            mWaitTime = reloadTime;

            mWorkspacesFile.FillDynamicWorkspaces(mDynamicWorkspaces);

            List<PlasticFs> startedDrives = new List<PlasticFs>();

            List<WorkspaceInfo> dynamicWorkspaces = mDynamicWorkspaces.Values.ToList();

            foreach (WorkspaceInfo wkInfo in dynamicWorkspaces)
            {
                // A workspace that fails here is removed from the dictionary. The next refill
                // after a file change sees it as new again, and `Reload` retries starting it.
                if (!TryStartDynamicWorkspace(wkInfo, showNotification, out PlasticFs startedDrive))
                {
                    mDynamicWorkspaces.TryRemove(wkInfo.Id, out WorkspaceInfo _);
                    continue;
                }

                startedDrives.Add(startedDrive);
            }

            mDrives = startedDrives;

            if (mServiceLifecycleListener != null)
                mServiceLifecycleListener.OnPlasticFsStarted(mDynamicWorkspaces);

            // Background thread, so it never keeps the process alive on its own.
            mThread = new Thread(ReloadLoop);
            mThread.IsBackground = true;
            mThread.Name = "RunDynamicWorkspaces";
            mThread.Start();
        }

        /// <summary>
        /// Used without the reload thread. `Stop` therefore takes its direct branch for drives
        /// started this way.
        /// </summary>
        internal bool StartForSingleWorkpsaceMode(
            string treeSpec,
            Guid workspaceId,
            string drivePath)
        {
            try
            {
                PlasticFs drive = mBuildDrive.FromParams(
                    mSharedCache,
                    treeSpec,
                    workspaceId,
                    drivePath,
                    this);

                if (drive == null)
                    return false;

                drive.FileSystem.Start(drive.WorkspaceInfo.ClientPath);

                mDrives = new List<PlasticFs> { drive };

                mDynamicWorkspaces.TryAdd(drive.WorkspaceInfo.Id, drive.WorkspaceInfo);

                if (mServiceLifecycleListener != null)
                    mServiceLifecycleListener.OnPlasticFsStarted(mDynamicWorkspaces);

                return true;
            }
            catch (Exception ex)
            {
                // The log gets the inner exception text too, while the user notification shows
                // only the outer message.
                string exMessage = ex.Message;

                if (ex.InnerException != null)
                    exMessage = exMessage + " " + ex.InnerException.Message;

                mLog.ErrorFormat(
                    "Could not start workspace '{0}': {1}",
                    drivePath, exMessage);

                mShowNotification.ShowError(
                    Localization.Get().GetString(
                        Localization.Name.CouldNotStartWorkspaceErrorTitle,
                        drivePath),
                    ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Without a thread, everything is stopped inline. With a thread, `mbStopped` plus `Pulse`
        /// wakes `ReloadLoop` from its wait, and the loop stops the drives itself. `Join` makes the
        /// cache disposal wait until that has finished. A second call after the thread branch
        /// returns at the `mbStopped` check.
        /// </summary>
        internal void Stop()
        {
            if (mThread == null)
            {
                StopDrives();
                StopGenerateMlBindings();
                StopTrainPredictionEngines();
                mSharedCache.Dispose();
                return;
            }

            if (mbStopped)
                return;

            mLog.InfoFormat("Stopping RunDynamicWorkspaces thread...");

            mbStopped = true;

            lock (mSyncLock)
            {
                Monitor.Pulse(mSyncLock);
            }

            mThread.Join();
            mSharedCache.Dispose();

            mLog.InfoFormat("RunDynamicWorkspaces thread stopped!");
        }

        /// <summary>
        /// Splits a full path into the drive's file system and the path below its root. For
        /// example, `ClientPath` "C:\wk" and `fullPath` "C:\wk\src\a.cs" give "\src\a.cs".
        /// </summary>
        bool IFindFileSystem.TryFromPath(string fullPath, out Writable.WinFsp.PlasticFileSystem fileSystem, out string fsRootedPath)
        {
            if (!TryGetDriveContainingPath(fullPath, out PlasticFs drive))
            {
                fileSystem = null;
                fsRootedPath = null;
                return false;
            }

            fileSystem = drive.FileSystem.PlasticFileSystem;
            fsRootedPath = fullPath.Substring(drive.WorkspaceInfo.ClientPath.Length);
            return true;
        }

        /// <summary>
        /// Locked so the lookup never overlaps a `Reload` that is replacing `mDrives`. If several
        /// roots match, the first drive in the list wins.
        /// </summary>
        bool TryGetDriveContainingPath(string fullPath, out PlasticFs drive)
        {
            lock (mSyncLock)
            {
                drive = mDrives.FirstOrDefault(
                    d => PathHelper.IsContainedOn(fullPath, d.WorkspaceInfo.ClientPath));
                return drive != null;
            }
        }

        /// <summary>
        /// `Monitor.Wait` releases `mSyncLock` while waiting. It returns after `mWaitTime` or on
        /// `Stop`'s pulse. A pulse sent while the loop is busy is not queued, so the flag is then
        /// seen at the next check. Any exception ends the thread for good after it is logged and
        /// shown.
        /// </summary>
        void ReloadLoop()
        {
            try
            {
                while (true)
                {
                    if (mbStopped)
                    {
                        break;
                    }

                    // A missing file, or a failed timestamp check, counts as unchanged, so
                    // deleting the workspaces file triggers no reload.
                    if (!mWorkspacesFile.HasChanged())
                    {
                        lock (mSyncLock)
                        {
                            Monitor.Wait(mSyncLock, mWaitTime);
                        }

                        continue;
                    }

                    // Refill and reload run under the lock, so path lookups wait until `mDrives`
                    // holds the new list.
                    lock (mSyncLock)
                    {
                        mWorkspacesFile.FillDynamicWorkspaces(mDynamicWorkspaces);

                        mDrives = Reload(mDynamicWorkspaces, mDrives, mShowNotification);

                        Monitor.Wait(mSyncLock, mWaitTime);
                    }
                }

                // C# `lock` is re-entrant, so `StopDrives` can take `mSyncLock` again inside this
                // block.
                lock (mSyncLock)
                {
                    StopDrives();
                    StopGenerateMlBindings();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("RunDynamicWorkspaces thread loop crashed: {0}", ex.Message);
                mShowNotification.ShowError(
                    Localization.Get().GetString(
                        Localization.Name.RunDynamicWorkspacesThreadLoopCrashedErrorTitle),
                    ex.Message);
            }
        }

        /// <summary>
        /// Diffs the defined workspaces against the running drives. A workspace whose Id vanished
        /// is stopped and recorded as deleted. One whose Id remains but whose `ClientPath` changed
        /// (compared case-insensitively) is stopped and started again at the new path, for example
        /// "C:\wk" moving to "D:\wk". It is not recorded as deleted, so its storage is kept. The
        /// returned list replaces `mDrives`.
        /// </summary>
        List<PlasticFs> Reload(
            ConcurrentDictionary<Guid, WorkspaceInfo> definedWorkspaces,
            List<PlasticFs> loadedDrives,
            IShowNotification showNotification)
        {
            List<WorkspaceInfo> loadedWorkspaces = loadedDrives.
                Select(d => d.WorkspaceInfo).ToList();

            // New workspaces
            List<WorkspaceInfo> newWorkspaces = definedWorkspaces.Values.
                Where(v => !loadedWorkspaces.Contains(v)).ToList();

            // Removed or changed workspaces
            List<WorkspaceInfo> removedOrChangedWorkspaces = loadedWorkspaces.
                Where(v => !definedWorkspaces.ContainsKey(v.Id)).ToList();

            // Only read here, then written back at the end with the entries that still need
            // cleanup.
            List<DeletedWorkspaceInfo> deletedWorkspaces = mDeletedWorkspacesFile.Read();

            foreach (WorkspaceInfo removedWorkspace in removedOrChangedWorkspaces)
            {
                if (mEnableDefenderExclusions)
                    ExcludeFromRtp.RemoveExclusionPath(
                        removedWorkspace.ClientPath, showNotification);

                deletedWorkspaces.Add(
                    new DeletedWorkspaceInfo(removedWorkspace.Id, DateTime.Now));
            }

            // A moved workspace is added to both lists. The next loops then stop its old drive and
            // start a new one.
            foreach (WorkspaceInfo loadedWorkspace in loadedWorkspaces)
            {
                if (!definedWorkspaces.TryGetValue(
                    loadedWorkspace.Id, out WorkspaceInfo newWorkspace))
                    continue;

                if (string.Equals(
                    loadedWorkspace.ClientPath,
                    newWorkspace.ClientPath,
                    StringComparison.OrdinalIgnoreCase))
                    continue;

                removedOrChangedWorkspaces.Add(loadedWorkspace);
                newWorkspaces.Add(newWorkspace);

                if (mEnableDefenderExclusions)
                {
                    ExcludeFromRtp.MoveExclusionPath(
                        loadedWorkspace.ClientPath,
                        newWorkspace.ClientPath,
                        showNotification);
                }
            }

            // The new list holds kept drives plus those that started successfully. A workspace
            // that fails to start is simply absent.
            List<PlasticFs> newLoadedDrives = new List<PlasticFs>();

            foreach (PlasticFs drive in loadedDrives)
            {
                if (removedOrChangedWorkspaces.Contains(drive.WorkspaceInfo))
                {
                    mLog.InfoFormat("Stopping workspace '{0}' ('{1}')",
                        drive.WorkspaceInfo.Name, drive.WorkspaceInfo.ClientPath);

                    drive.FileSystem.Stop();
                    continue;
                }

                newLoadedDrives.Add(drive);
            }

            // Starts both newly listed workspaces and moved ones at their new path.
            foreach (WorkspaceInfo wkInfo in newWorkspaces)
            {
                mLog.InfoFormat("Starting workspace '{0}' ('{1}')", wkInfo.Name, wkInfo.ClientPath);

                if (!TryStartDynamicWorkspace(wkInfo, showNotification, out PlasticFs newDrive))
                    continue;

                newLoadedDrives.Add(newDrive);
            }

            // We try to remove any storage folder left overs for deleted workspaces.
            // Some may fail due to still being write-locked (eg: dotnet.exe).
            // We'll retry later (recursively) until the state file timestamp is
            // past the limit
            for (int i = 0; i < deletedWorkspaces.Count; i++)
            {
                DeletedWorkspaceInfo deletedInfo = deletedWorkspaces[i];

                // `ShouldDeleteWorkspaceStorage` decides from the recorded deletion time whether
                // the storage may be removed yet.
                if (!mBuildDrive.ShouldDeleteWorkspaceStorage(deletedInfo.Deleted))
                {
                    // Leave the clean up info as we might retry later
                    continue;
                }

                if (newLoadedDrives.Any(d => d.WorkspaceInfo.Id == deletedInfo.Id))
                {
                    // If by some reason we can't delete it, this will remove the storage
                    // for a workspace that is still being use if we don't do this check
                    deletedWorkspaces.RemoveAt(i--);
                    continue;
                }

                mLog.InfoFormat("Deleting workspace storage for '{0}'", deletedInfo.Id);

                if (!mBuildDrive.TryDeleteWorkspaceStorage(deletedInfo.Id))
                    continue;

                deletedWorkspaces.RemoveAt(i--);
            }

            // Persists the leftover list, including this pass's new deletions, for the next
            // reload.
            mDeletedWorkspacesFile.Write(deletedWorkspaces);

            return newLoadedDrives;
        }

        /// <summary>
        /// Returns false, with `newDrive` null, when the builder yields no drive or anything
        /// throws. The initial tree spec is removed only after the drive has started, so a failed
        /// start keeps it for the next attempt.
        /// </summary>
        bool TryStartDynamicWorkspace(
            WorkspaceInfo wkInfo,
            IShowNotification showNotification,
            out PlasticFs newDrive)
        {
            try
            {
                string initialTreeSpec = GetDynamicWorkspaces.GetInitialTreeSpec(
                    mWorkspacesFile.FilePath, wkInfo.Id);

                // The Defender exclusion is added only when an initial tree spec is present.
                if (mEnableDefenderExclusions &&
                    !string.IsNullOrWhiteSpace(initialTreeSpec))
                    ExcludeFromRtp.AddExclusionPath(wkInfo.ClientPath, showNotification);

                newDrive = mBuildDrive.FromWorkspaceInfo(
                    mSharedCache, wkInfo, initialTreeSpec, this);

                if (newDrive == null)
                    return false;

                newDrive.FileSystem.Start(FixDrivePath.Fix(newDrive.WorkspaceInfo.ClientPath));

                GetDynamicWorkspaces.RemoveInitialTreeSpec(
                    mWorkspacesFile.FilePath, wkInfo.Id);

                return true;
            }
            catch (Exception ex)
            {
                string exMessage = ex.Message;

                if (ex.InnerException != null)
                    exMessage = exMessage + " " + ex.InnerException.Message;

                mLog.ErrorFormat(
                    "Could not start workspace '{0}': {1}",
                    wkInfo.ClientPath, exMessage);

                if (mLog.IsDebugEnabled())
                    mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);

                // Errors go to `mShowNotification`, not the `showNotification` argument.
                mShowNotification.ShowError(
                    Localization.Get().GetString(
                        Localization.Name.CouldNotStartWorkspaceErrorTitle,
                        wkInfo.Name),
                    ex.Message);

                newDrive = null;
                return false;
            }
        }

        /// <summary>
        /// The null check covers the case where no start method has assigned `mDrives`. The
        /// listener hears about the stop only after every drive has been stopped.
        /// </summary>
        void StopDrives()
        {
            if (mDrives == null)
                return;

            mLog.Info("Stopping drives");

            lock (mSyncLock)
            {
                mDrives.ForEach(d => d.FileSystem.Stop());

                if (mServiceLifecycleListener != null)
                    mServiceLifecycleListener.OnPlasticFsStopped();
            }
        }

        void StopGenerateMlBindings()
        {
            if (mGenerateMlBindings == null)
                return;

            mLog.Info("Stopping GenerateMlBindings thread");
            mGenerateMlBindings.Stop();
        }

        void StopTrainPredictionEngines()
        {
            if (mTrainPredictionEngines == null)
                return;

            mLog.Info("Stopping TrainFilePredictionEngine timer");
            mTrainPredictionEngines.Dispose();
        }

        /// <summary>
        /// Replaced as a whole list, never edited in place, and read under `mSyncLock`.
        /// </summary>
        List<PlasticFs> mDrives;

        Thread mThread;

        PlasticWorkspacesFile mWorkspacesFile;

        DeletedWorkspacesFile mDeletedWorkspacesFile;

        TimeSpan mWaitTime;

        /// <summary>
        /// Written by the thread calling `Stop` and read by `ReloadLoop`, so it is volatile.
        /// </summary>
        volatile bool mbStopped = false;

        /// <summary>
        /// Shared with the lifecycle listener and refilled by the reload thread.
        /// </summary>
        readonly ConcurrentDictionary<Guid, WorkspaceInfo> mDynamicWorkspaces =
            new ConcurrentDictionary<Guid, WorkspaceInfo>();

        /// <summary>
        /// Guards `mDrives` and serves as the monitor for `Wait`/`Pulse`.
        /// </summary>
        readonly object mSyncLock = new object();

        readonly FileCache mSharedCache;
        readonly BuildPlasticFsDrive mBuildDrive;
        readonly TrainPredictionEngines mTrainPredictionEngines;
        readonly GenerateMlBindings mGenerateMlBindings;
        readonly bool mEnableDefenderExclusions;

        readonly IShowNotification mShowNotification;
        readonly PingEventLoop.IServiceLifecycleListener mServiceLifecycleListener;

        static readonly ILog mLog = LogManager.GetLogger("ReloadWorkspaces");

        class PlasticWorkspacesFile
        {
            internal string FilePath { get { return mFilePath; } }

            internal PlasticWorkspacesFile(string filePath)
            {
                mFilePath = filePath;
            }

            /// <summary>
            /// Compares against the write time stored at the last successful read. Before any read
            /// that stored time is `default(DateTime)`, so an existing file counts as changed.
            /// </summary>
            internal bool HasChanged()
            {
                try
                {
                    FileInfo fi = new FileInfo(mFilePath);

                    if (!fi.Exists)
                        return false;

                    return fi.LastWriteTimeUtc != mLastUpdateTime;
                }
                catch(Exception ex)
                {
                    mLog.ErrorFormat("There was an error trying to determine if '{0}' changed: {1}",
                        mFilePath, ex.Message);
                    return false;
                }
            }

            /// <summary>
            /// Tries the read up to `MAX_READ_RETRIES` times, sleeping 100 ms after each failure.
            /// The last failure is rethrown after its sleep, so giving up takes about 1 s of
            /// sleeping.
            /// </summary>
            internal void FillDynamicWorkspaces(
                ConcurrentDictionary<Guid, WorkspaceInfo> dynamicWorkspaces)
            {
                if (!System.IO.File.Exists(mFilePath))
                    return;

                for (int i = 0; i < MAX_READ_RETRIES; i++)
                {
                    try
                    {
                        GetDynamicWorkspaces.FillFromFile(mFilePath, dynamicWorkspaces);

                        // Only update the timestamp if can succesfully read the file
                        mLastUpdateTime = System.IO.File.GetLastWriteTimeUtc(mFilePath);
                        return;
                    }
                    catch(Exception ex)
                    {
                        mLog.ErrorFormat("There was an error reading '{0}' (retry {1}/{2}): {3}",
                            mFilePath, i+1, MAX_READ_RETRIES, ex.Message);
                        Thread.Sleep(TimeSpan.FromMilliseconds(100));

                        if (i == MAX_READ_RETRIES - 1)
                            throw;
                    }
                }
            }

            DateTime mLastUpdateTime;
            const int MAX_READ_RETRIES = 10;
            readonly string mFilePath;
            static readonly ILog mLog = LogManager.GetLogger("PlasticWorkspacesFile");
        }

        class DeletedWorkspacesFile
        {
            internal string FilePath { get { return mFilePath; } }

            internal DeletedWorkspacesFile(string filePath)
            {
                mFilePath = filePath;
            }

            internal bool HasChanged()
            {
                try
                {
                    FileInfo fi = new FileInfo(mFilePath);

                    if (!fi.Exists)
                        return false;

                    return fi.LastWriteTimeUtc != mLastUpdateTime;
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("There was an error trying to determine if '{0}' changed: {1}",
                        mFilePath, ex.Message);
                    return false;
                }
            }

            /// <summary>
            /// A missing file yields an empty list. Read errors are logged and rethrown to
            /// `Reload`'s caller.
            /// </summary>
            internal List<DeletedWorkspaceInfo> Read()
            {
                if (!System.IO.File.Exists(mFilePath))
                    return new List<DeletedWorkspaceInfo>();

                try
                {
                    List<DeletedWorkspaceInfo> workspaces =
                        DeletedWorkspaceInfo.GetFromFile(mFilePath, mLog);
                    mLastUpdateTime = System.IO.File.GetLastWriteTimeUtc(mFilePath);
                    return workspaces;
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("There was an error reading '{0}': {1}",
                        mFilePath, ex.Message);
                    throw;
                }
            }

            /// <summary>
            /// Errors are logged and rethrown, which ends `ReloadLoop`.
            /// </summary>
            internal void Write(List<DeletedWorkspaceInfo> workspaces)
            {
                try
                {
                    DeletedWorkspaceInfo.SaveToFile(mFilePath, workspaces);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("There was an error writing '{0}': {1}",
                        mFilePath, ex.Message);
                    throw;
                }
            }

            DateTime mLastUpdateTime;
            readonly string mFilePath;
            static readonly ILog mLog = LogManager.GetLogger("DeletedWorkspacesFile");
        }

        static class GetDynamicWorkspaces
        {
            /// <summary>
            /// Brings the dictionary in line with the file. Entries with no equal entry in the file
            /// are removed, and file entries with no equal entry in the dictionary are stored by
            /// Id. Removals run first, so when one Id appears in both lists the file's version is
            /// what remains.
            /// </summary>
            public static void FillFromFile(
                string filePath,
                ConcurrentDictionary<Guid, WorkspaceInfo> dynamicWorkspaces)
            {
                List<WorkspaceInfo> workspaces = ReadDynamicWorkspacesFromFile(filePath);

                List<WorkspaceInfo> loadedWorkspaces = dynamicWorkspaces.Values.ToList();

                // New workspaces (create)
                List<WorkspaceInfo> newWorkspaces = workspaces.
                    Where(v => !loadedWorkspaces.Contains(v)).ToList();

                // Removed workspaces
                List<WorkspaceInfo> removedWorkspaces = loadedWorkspaces.
                    Where(v => !workspaces.Contains(v)).ToList();

                foreach (WorkspaceInfo wk in removedWorkspaces)
                {
                    dynamicWorkspaces.TryRemove(wk.Id, out _);
                }

                foreach (WorkspaceInfo newWorkspace in newWorkspaces)
                    dynamicWorkspaces[newWorkspace.Id] = newWorkspace;
            }

            public static string GetInitialTreeSpec(
                string filePath,
                Guid wkId)
            {
                return AvailableWorkspacesDataStore.GetInitialTreeSpec(
                    filePath, wkId);
            }

            public static void RemoveInitialTreeSpec(
                string filePath,
                Guid wkId)
            {
                AvailableWorkspacesDataStore.RemoveInitialTreeSpec(
                    filePath, wkId);
            }

            /// <summary>
            /// Keeps only entries whose `IsDynamic` is true from what the data store returns for
            /// the dynamic type.
            /// </summary>
            static List<WorkspaceInfo> ReadDynamicWorkspacesFromFile(
                string filePath)
            {
                var workspaces = WorkspaceDataStore.Get().
                    ReadWorkspacesFromFile(
                        filePath, WorkspaceInfo.WorkspaceType.Dynamic);

                var dynamicWorkspaces = new List<WorkspaceInfo>(workspaces.Count);

                foreach (WorkspaceInfo wkInfo in workspaces)
                {
                    if (!wkInfo.IsDynamic)
                        continue;

                    dynamicWorkspaces.Add(wkInfo);
                }

                return dynamicWorkspaces;
            }
        }
    }
}
