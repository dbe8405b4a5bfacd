/*
 * Decides whether a file system change in one workspace should be reported. It skips paths that
 * the workspace ignore filter matches and, optionally, change events on directories. The filter is
 * built on a thread-pool timer: Enable schedules an immediate build, each build re-arms the timer
 * for ten minutes, and a change to the ignore configuration file itself pulls the next build
 * forward to 100 ms. Disable stops and drops the timer, and every timer step checks mTimer under
 * mSyncTimer so nothing is re-armed afterwards. Until the first build finishes, mIgnoredFilter is
 * null and no path counts as ignored.
 */
using System;
using System.IO;
using System.Threading;

using Codice.Client.BaseCommands.Config;
using Codice.Client.Common;
using Codice.Client.Common.Threading;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class BuildWorkspacekIsRelevantNewChange : Common.FsNodeReaders.IBuildIsRelevantNewChange
    {
        /// <summary>
        /// Passing false keeps change events on directories relevant; BuildIgnoringChangedDirs
        /// passes true to drop them.
        /// </summary>
        Common.FsNodeReaders.IIsRelevantNewChange Common.FsNodeReaders.IBuildIsRelevantNewChange.Build(WorkspaceInfo wkInfo)
        {
            return IsRelevantNewChange.BuildForWorkspace(wkInfo, false);
        }

        Common.FsNodeReaders.IIsRelevantNewChange Common.FsNodeReaders.IBuildIsRelevantNewChange.BuildIgnoringChangedDirs(WorkspaceInfo wkInfo)
        {
            return IsRelevantNewChange.BuildForWorkspace(wkInfo, true);
        }
    }

    internal class IsRelevantNewChange : Common.FsNodeReaders.IIsRelevantNewChange
    {
        volatile Timer mTimer;
        /// <summary>
        /// Replaced whole by ReloadFilter on the timer thread and read by Check on caller threads;
        /// volatile so readers pick up the new reference without taking a lock.
        /// </summary>
        volatile WkIgnoredFilesFilter mIgnoredFilter;

        readonly bool mIgnoresChangedDirs;
        readonly string mWkIgnoredConfigPath;
        readonly WorkspaceInfo mWkInfo;
        readonly object mSyncTimer = new object();

        IsRelevantNewChange(
            WorkspaceInfo wkInfo,
            string wkIgnoredConfigPath,
            bool ignoresChangedDirs)
        {
            mWkInfo = wkInfo;
            mWkIgnoredConfigPath = wkIgnoredConfigPath;
            mIgnoresChangedDirs = ignoresChangedDirs;
        }

        internal static IsRelevantNewChange BuildForWorkspace(
            WorkspaceInfo wkInfo, bool ignoresChangedDirs)
        {
            // Uses driveignore.conf for cloud drive workspaces and ignore.conf otherwise, the same
            // choice WkIgnoredFilesFilter.CreateForWorkspace makes, so Check watches the file the
            // filter is built from.
            return new IsRelevantNewChange(
                wkInfo,
                WorkspaceFilter.GetWorkspaceConfigurationFile(wkInfo.ClientPath,
                    wkInfo.IsCloudDrive ? "driveignore.conf" : "ignore.conf"),
                ignoresChangedDirs);
        }

        bool Common.FsNodeReaders.IIsRelevantNewChange.Check(string path, bool isChangedEventType)
        {
            // An edit to the ignore file only schedules a reload; this call still answers with the
            // current filter.
            if (PathHelper.IsSameCleanPath(path, mWkIgnoredConfigPath))
                LaunchReloadFilter();

            if (IsIgnoredPath(mIgnoredFilter, path))
                return false;

            if (!mIgnoresChangedDirs)
                return true;

            // Example: with mIgnoresChangedDirs set, a changed event on an existing directory
            // returns false, while a created event on that directory or a changed event on a file
            // returns true.
            return !IsChangedDirectory(path, isChangedEventType);
        }

        void Common.FsNodeReaders.IIsRelevantNewChange.Enable()
        {
            lock (mSyncTimer)
            {
                // A second Enable returns here, so only one timer drives reloads.
                if (mTimer != null)
                    return;

                mTimer = new Timer(new TimerCallback(ReloadFilter));
                // Due time 0 with an infinite period fires ReloadFilter once, right away; later
                // runs come only from explicit Change calls.
                mTimer.Change(0, Timeout.Infinite);
            }
        }

        void Common.FsNodeReaders.IIsRelevantNewChange.Disable()
        {
            lock (mSyncTimer)
            {
                if (mTimer == null)
                    return;

                // Stopping before Dispose keeps a pending due time from firing; setting mTimer to
                // null tells a ReloadFilter still running not to re-arm.
                mTimer.Change(Timeout.Infinite, Timeout.Infinite);
                mTimer.Dispose();
                mTimer = null;
            }
        }

        void LaunchReloadFilter()
        {
            lock (mSyncTimer)
            {
                // With no timer (never enabled, or disabled) the file change is dropped. Each call
                // moves the due time back to 100 ms, so a burst of saves to the ignore file yields
                // one reload after the last of them.
                if (mTimer == null)
                    return;

                // Laucnh ignore.conf recalculate
                // We found ourselves with multiple launch, so we need to
                // wait them to be finished before attempting to reload
                mTimer.Change(100, Timeout.Infinite);
            }
        }

        void ReloadFilter(Object state)
        {
            try
            {
                lock (mSyncTimer)
                {
                    if (mTimer == null)
                        return;

                    // Stopping the timer keeps another callback from starting while the filter is
                    // built; the lock is released for the build so Check and LaunchReloadFilter do
                    // not wait on it.
                    mTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }

                // A failed build is logged and the previous filter stays in use.
                try
                {
                    mIgnoredFilter =
                        WkIgnoredFilesFilter.CreateForWorkspace(
                            GlobalConfig.Instance, mWkInfo, true);
                }
                catch (Exception ex)
                {
                    ExceptionsHandler.LogException("IsRelevantNewChange.ReloadFilter", ex);
                }

                lock (mSyncTimer)
                {
                    // Disable may have run during the build; with mTimer null the timer is left
                    // stopped.
                    if (mTimer == null)
                        return;

                    // Periodic refresh every 600000 ms, one shot at a time, since each run re-arms
                    // it here.
                    mTimer.Change(10 * 60 * 1000 /*10 minutes*/, Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
                // The outer catch keeps exceptions from escaping the timer callback, where they
                // would end the process.
                mLog.Error("Unhandled exception when reloading wk filter.", ex);
            }
        }

        static bool IsIgnoredPath(WkIgnoredFilesFilter ignoredFilter, string path)
        {
            return ignoredFilter != null && ignoredFilter.IsIgnored(path);
        }

        static bool IsChangedDirectory(string path, bool isChangedEventType)
        {
            // Both conditions must hold: a changed event on a path that is a directory at check
            // time; a directory already deleted returns false.
            return isChangedEventType && Directory.Exists(path);
        }

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("IsRelevantNewChange");
    }
}
