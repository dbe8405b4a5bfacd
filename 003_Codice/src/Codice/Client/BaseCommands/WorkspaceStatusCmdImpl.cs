/*
 * Computes workspace status by choosing a changes searcher from the option flags: a disk searcher
 * when any local-change flag is set, a controlled-changes searcher when only controlled flags are
 * set, or none. The three GetChanges overloads run it over the whole workspace, over one path or
 * over a list of paths. Each overload returns an empty list with zero times when there is no
 * searcher, logs its timings, and sends files whose timestamp changed but whose content did not to
 * UpdateLocalTimestamps. WorkspaceStatusTimes turns the phase durations into totals.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands.Merge;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.Client.Common.FsNodeReaders;
using static Codice.Client.Common.FsReader;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class WorkspaceStatusCmdImpl : CmdImpl
    {
        /// <summary>
        /// Takes the tree handler and transaction manager from process-wide instances; the other
        /// constructor receives them from the caller.
        /// </summary>
        public WorkspaceStatusCmdImpl(ICmdNotifier notifier)
            : this(
                notifier,
                CmConnection.Get().GetWorkspaceTreeHandler(),
                Codice.CM.WorkspaceServer.TransactionManager.Get())
        { }

        public WorkspaceStatusCmdImpl(
            ICmdNotifier notifier,
            IWorkspaceTreeHandler treeHandler,
            ITransactionManager trManager)
            : base(notifier)
        {
            mTreeHandler = treeHandler;
            mTrManager = trManager;
        }

        public IList GetStatus(WorkspaceInfo wkInfo, bool bSelector)
        {
            // Delegates entirely to the tree handler and passes bSelector through unchanged.
            return mTreeHandler.GetWorkspaceStatus(wkInfo, bSelector);
        }

        /// <summary>
        /// Searches the whole workspace. The null-searcher case, the timing and the timestamp step
        /// are the same in all three overloads.
        /// </summary>
        public WorkspaceStatusResult GetChanges(
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            MovedMatchingOptions matchingOptions)
        {
            var changesSearcher = BuildChangesSearcher(
                wkInfo, options, matchingOptions, mTreeHandler, mTrManager);

            var result = new WorkspaceStatusResult();

            // No searcher means no requested flag needs a scan. An empty list, rather than null,
            // lets callers iterate without a check.
            if (changesSearcher == null)
            {
                result.Changes = new List<ChangeInfo>(0);
                result.ExecutionTimes = WorkspaceStatusTimes.Zero;

                return result;
            }

            // Passed by ref so the searcher can fill in its phase durations, which the log line
            // below reads through the derived properties.
            var statusTimes = new WorkspaceStatusTimes();

            List<FileWithContentUnchangedAndTimestampModified> filesTimestamps;

            // filesTimestamps receives the files whose content is unchanged but whose timestamp
            // was modified, so they can be written back after the search.
            List<ChangeInfo> changes = changesSearcher.Search(
                ref statusTimes, out filesTimestamps);

            mLog.DebugFormat(
                "Search changes time - Total: {0} ms. Disk: {1} ms. Network: {2} ms. Overhead: {3} ms.",
                statusTimes.Total,
                statusTimes.Disk,
                statusTimes.Network,
                statusTimes.Overhead);

            // Runs after the search and does not throw, because AdjustTimestampsIfNeeded logs its
            // own failures. The status is therefore returned even when the update fails.
            AdjustTimestampsIfNeeded(wkInfo, filesTimestamps, mTrManager);

            result.Changes = changes;
            result.ExecutionTimes = statusTimes;

            return result;
        }

        public WorkspaceStatusResult GetChanges(
            WorkspaceInfo wkInfo,
            string path,
            WorkspaceStatusOptions options,
            MovedMatchingOptions matchingOptions,
            SearchChanges.RecursionDepth depth)
        {
            var changesSearcher = BuildChangesSearcher(
                wkInfo, options, matchingOptions, mTreeHandler, mTrManager);

            var result = new WorkspaceStatusResult();

            if (changesSearcher == null)
            {
                result.Changes = new List<ChangeInfo>(0);
                result.ExecutionTimes = WorkspaceStatusTimes.Zero;

                return result;
            }

            var statusTimes = new WorkspaceStatusTimes();

            List<FileWithContentUnchangedAndTimestampModified> filesTimestamps;

            // The path is first passed through GetFixedPath, which is told whether ProcessSymlinks
            // is set; depth is passed on as given.
            List<ChangeInfo> changes = changesSearcher.SearchOnPath(
                SearchChanges.GetFixedPath(path, IsOptionEnabled(options, WorkspaceStatusOptions.ProcessSymlinks)),
                depth,
                ref statusTimes,
                out filesTimestamps);

            mLog.DebugFormat(
                "Search changes time - Total: {0} ms. Disk: {1} ms. Network: {2} ms. Overhead: {3} ms.",
                statusTimes.Total,
                statusTimes.Disk,
                statusTimes.Network,
                statusTimes.Overhead);

            AdjustTimestampsIfNeeded(wkInfo, filesTimestamps, mTrManager);

            result.Changes = changes;
            result.ExecutionTimes = statusTimes;

            return result;
        }

        public WorkspaceStatusResult GetChanges(
            WorkspaceInfo wkInfo,
            IList<string> paths,
            WorkspaceStatusOptions options,
            MovedMatchingOptions matchingOptions,
            SearchChanges.RecursionDepth depth)
        {
            var changesSearcher = BuildChangesSearcher(
                wkInfo, options, matchingOptions, mTreeHandler, mTrManager);

            var result = new WorkspaceStatusResult();

            if (changesSearcher == null)
            {
                result.Changes = new List<ChangeInfo>(0);
                result.ExecutionTimes = WorkspaceStatusTimes.Zero;

                return result;
            }

            WorkspaceStatusTimes statusTimes = new WorkspaceStatusTimes();

            // Only this overload times the whole search itself with TickCount, and it logs one
            // millisecond total instead of the phase breakdown.
            int startTime = Environment.TickCount;

            List<FileWithContentUnchangedAndTimestampModified> filesTimestamps;

            List<ChangeInfo> changes = SearchChanges.SearchOnPaths.Search(
                changesSearcher,
                paths,
                IsOptionEnabled(options, WorkspaceStatusOptions.ProcessSymlinks),
                depth,
                ref statusTimes,
                out filesTimestamps);

            mLog.DebugFormat("Search changes in paths: {0} ms",
                (Environment.TickCount - startTime));

            AdjustTimestampsIfNeeded(wkInfo, filesTimestamps, mTrManager);

            result.Changes = changes;
            result.ExecutionTimes = statusTimes;

            return result;
        }

        /// <summary>
        /// Finds change matches under one path with a dedicated searcher. Unlike
        /// BuildChangesSearcher, it passes the cloaked filter even when no rules apply, and it
        /// discards the search times.
        /// </summary>
        public List<ChangeInfo> GetChangeMatches(
            WorkspaceInfo wkInfo,
            string path,
            MovedMatchingOptions matchingOptions)
        {
            CmAssert.AssertIsNotNull(wkInfo);

            WkIgnoredFilesFilter ignoredFilesFilter = WkIgnoredFilesFilter.CreateForWorkspace(
                Config.GlobalConfig.Instance, wkInfo, true);

            ChangeMatchesSearcher changeMatchesSeracher =
                new ChangeMatchesSearcher(
                    Config.GlobalConfig.Instance,
                    wkInfo,
                    path,
                    matchingOptions,
                    mTreeHandler,
                    WkCloakedFilesFilter.CreateForWorkspace(
                        Config.GlobalConfig.Instance, wkInfo, true),
                    ignoredFilesFilter,
                    WkHiddenChangesFilesFilter.CreateForWorkspace(
                        Config.GlobalConfig.Instance, wkInfo, true),
                    new ChangesContentDownloader(),
                    GetFsReader(wkInfo, mTrManager));

            WorkspaceStatusTimes ignored = new WorkspaceStatusTimes();
            return changeMatchesSeracher.Search(ref ignored);
        }

        public ChangesMergesSearcher GetChangesMergesSeacher(IChangedItemsMergesFinder finder)
        {
            return new ChangesMergesSearcher(finder);
        }

        public IDictionary<MountPoint, IList<PendingMergeLink>> GetPendingMergeLinks(
            WorkspaceInfo wkInfo)
        {
            // Pending merge links come from the connection's operations handler, not from the
            // injected handlers.
            IOperationsHandler opHandler = CmConnection.Get().GetOperationsHandler();
            return opHandler.GetAllPendingMergeLinks(wkInfo);
        }

        public IList<string> GetConflictMarkersFiles(WorkspaceInfo wkInfo, List<ChangeInfo> changes)
        {
            return Merge.GetPendingConflictMarkersFiles.ForChanges(wkInfo, changes);
        }

        /// <summary>
        /// True when any flag that needs a disk scan is set. FindChanged alone gives true;
        /// FindCheckouts alone gives false and is left to NeedProcessControlledChanges.
        /// </summary>
        internal static bool NeedProcessLocalChanges(WorkspaceStatusOptions options)
        {
            if (IsOptionEnabled(options, WorkspaceStatusOptions.FindChanged))
                return true;

            if (IsOptionEnabled(options, WorkspaceStatusOptions.FindLocallyDeleted))
                return true;

            if (IsOptionEnabled(options, WorkspaceStatusOptions.CalculateLocalMoves))
                return true;

            if (IsOptionEnabled(options, WorkspaceStatusOptions.FindPrivates))
                return true;

            if (IsOptionEnabled(options, WorkspaceStatusOptions.ShowIgnored))
                return true;

            return false;
        }

        static SearchChanges.ISearchChanges BuildChangesSearcher(
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            MovedMatchingOptions matchingOptions,
            IWorkspaceTreeHandler treeHandler,
            ITransactionManager trManager)
        {
            // wkInfo is asserted non-null before any filter is built from it.
            CmAssert.AssertIsNotNull(wkInfo);

            ICloakedFilter cloakedFilter = WkCloakedFilesFilter.CreateForWorkspace(
                Config.GlobalConfig.Instance, wkInfo, true);

            // When no cloak rules exist for the workspace root, the searchers get null instead of
            // a filter.
            if (!cloakedFilter.AreRulesDefinedForPath(wkInfo.ClientPath))
                cloakedFilter = null;

            // Local flags are checked first, so FindChanged combined with FindCheckouts still gets
            // a DiskChangesSearcher. That searcher receives the full options, controlled flags
            // included.
            if (NeedProcessLocalChanges(options))
            {
                IHiddenChangesFilter hiddenChangesFilter =
                    WkHiddenChangesFilesFilter.CreateForWorkspace(
                        Config.GlobalConfig.Instance, wkInfo, true);

                WkIgnoredFilesFilter ignoreFilesFilter = WkIgnoredFilesFilter.CreateForWorkspace(
                    Config.GlobalConfig.Instance, wkInfo, true);

                IFsNodeReader fsReader = GetFsReader(wkInfo, trManager);

                return new DiskChangesSearcher(
                    wkInfo,
                    options,
                    matchingOptions,
                    treeHandler,
                    cloakedFilter,
                    ignoreFilesFilter,
                    hiddenChangesFilter,
                    new ChangesContentDownloader(),
                    fsReader);
            }

            // When neither group of flags is set, this returns null, which each GetChanges turns
            // into an empty result.
            if (!NeedProcessControlledChanges(options))
                return null;

            return new ControlledChangesSearcher(
                wkInfo,
                options,
                treeHandler,
                cloakedFilter,
                new FileTypeChecker(Config.GlobalConfig.Instance, wkInfo, true));
        }

        static IFsNodeReader GetFsReader(
           WorkspaceInfo wkInfo, ITransactionManager trManager)
        {
            // The reader comes from the cache returned by WorkspaceWatcherFsNodeReadersCache.Get
            // instead of being built on every call.
            return WorkspaceWatcherFsNodeReadersCache.Get()
                .GetWorkspaceFsNodeReader(
                    wkInfo, new BuildWorkspacekIsRelevantNewChange());
        }

        static void AdjustTimestampsIfNeeded(
            WorkspaceInfo wkInfo,
            List<FileWithContentUnchangedAndTimestampModified> fileTimestamps,
            ITransactionManager trManager)
        {
            // A null list and an empty list both skip the server call.
            if (fileTimestamps == null)
                return;

            if (fileTimestamps.Count == 0)
                return;

            int startTime = Environment.TickCount;

            try
            {
                CmConnection.Get().GetOperationsHandler().UpdateLocalTimestamps(
                    wkInfo, fileTimestamps, trManager);

                mLog.DebugFormat(
                    "Local workspace timestamps updated in {0} ms ({1} files)",
                    (Environment.TickCount - startTime),
                    fileTimestamps.Count);
            }
            catch (Exception ex)
            {
                // Any exception is logged at debug level and swallowed, so a failed timestamp
                // update never fails the status request.
                mLog.DebugFormat(
                        "Error trying to update the local timestamps for workspace '{0}': '{1}'",
                        wkInfo.ClientPath,
                        ex.Message);
                mLog.DebugFormat("Stack trace: {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// True when any flag that needs only controlled items is set. It is consulted only after
        /// NeedProcessLocalChanges returns false.
        /// </summary>
        static bool NeedProcessControlledChanges(WorkspaceStatusOptions options)
        {
            if (IsOptionEnabled(options, WorkspaceStatusOptions.FindCheckouts))
                return true;

            if (IsOptionEnabled(options, WorkspaceStatusOptions.FindCopied))
                return true;

            if (IsOptionEnabled(options, WorkspaceStatusOptions.FindReplaced))
                return true;

            if (IsOptionEnabled(options, WorkspaceStatusOptions.FindDeleted))
                return true;

            if (IsOptionEnabled(options, WorkspaceStatusOptions.FindMoved))
                return true;

            if (IsOptionEnabled(options, WorkspaceStatusOptions.FindAdded))
                return true;

            if (IsOptionEnabled(options, WorkspaceStatusOptions.ShowUpToDate))
                return true;

            return false;
        }

        static bool IsOptionEnabled(
            WorkspaceStatusOptions options, WorkspaceStatusOptions option)
        {
            // Every bit of option must be set in options, so a zero option would always count as
            // enabled.
            return (options & option) == option;
        }

        /// <summary>
        /// One static logger, under the WorkspaceStatus category, is shared by all instances.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("WorkspaceStatus");

        readonly IWorkspaceTreeHandler mTreeHandler;
        readonly ITransactionManager mTrManager;
    }

    /// <summary>
    /// Filled by each GetChanges overload with the changes found and their timings.
    /// </summary>
    public class WorkspaceStatusResult
    {
        public List<ChangeInfo> Changes;
        public WorkspaceStatusTimes ExecutionTimes;
    }

    /// <summary>
    /// Phase durations in milliseconds, as the log lines report them. The derived properties split
    /// them so that Total equals Disk + Network + Overhead: 100, 40, 10 and 5 give Total 155, Disk
    /// 100, Network 40, Overhead 15 and ProcessingMoved 50.
    /// </summary>
    public struct WorkspaceStatusTimes
    {
        public int GettingChanges;
        public int DownloadingMovedMatchCandidates;
        public int MatchingMoved;
        public int SplittingChanges;

        public int ProcessingMoved
        {
            get
            {
                return DownloadingMovedMatchCandidates + MatchingMoved;
            }
        }

        public int Total
        {
            get
            {
                return GettingChanges
                    + DownloadingMovedMatchCandidates
                    + MatchingMoved
                    + SplittingChanges;
            }
        }

        public int Disk
        {
            get
            {
                return GettingChanges;
            }
        }

        public int Network
        {
            get
            {
                return DownloadingMovedMatchCandidates;
            }
        }

        public int Overhead
        {
            get
            {
                return MatchingMoved + SplittingChanges;
            }
        }

        /// <summary>
        /// Used for empty results. Because it is a struct, it is copied on assignment, so changing
        /// a result's times never touches Zero.
        /// </summary>
        public static WorkspaceStatusTimes Zero = new WorkspaceStatusTimes(0, 0, 0, 0);

        /// <summary>
        /// Arguments are taken in field order. The third sets MatchingMoved, and ProcessingMoved is
        /// derived from it together with the download time.
        /// </summary>
        public WorkspaceStatusTimes(
            int gettingChanged,
            int downloadingMoveMatchCandidates,
            int processingMoved,
            int splittingChanges)
        {
            GettingChanges = gettingChanged;
            DownloadingMovedMatchCandidates = downloadingMoveMatchCandidates;
            MatchingMoved = processingMoved;
            SplittingChanges = splittingChanges;
        }
    }
}
