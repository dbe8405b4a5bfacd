/*
 * Builds the list of workspace changes under a path by comparing three views of it: the files on
 * disk, the workspace tree, and the tree of changed nodes. SearchOnPath runs three timed phases in
 * order. GetChanges walks the tree under a reader lock, ProcessMoved pairs local deletions with
 * private items to find moves, and SplitModifiedMovedChanges runs last. The walk uses up to six
 * tasks that share a blocking queue of pending directories and a counter of unfinished ones. Files
 * are classified as they are met, while subdirectories are queued. A directory whose "has changed
 * children" flag still depends on unfinished subdirectories is deferred; deferred directories are
 * settled after every walker ends, using a shared set of parent paths that have a changed child.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.BaseCommands.Config;
using Codice.CM.Common;
using Mount = Codice.CM.Common.Mount;

using ISearchChanges = Codice.Client.BaseCommands.SearchChanges.ISearchChanges;
using RecursionDepth = Codice.Client.BaseCommands.SearchChanges.RecursionDepth;
using TypesToSearch = Codice.Client.BaseCommands.SearchChanges.TypesToSearch;
using OptionEnabled = Codice.Client.BaseCommands.SearchChanges.OptionEnabled;
using SplitModifiedMovedChanges = Codice.Client.BaseCommands.SearchChanges.SplitModifiedMovedChanges;
using CreateChange = Codice.Client.BaseCommands.SearchChanges.CreateChange;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Keeps the workspace, options, filters and readers given at construction. The instance
    /// methods pass them into static helpers, which carry all their state as parameters, so one
    /// walk never touches instance fields.
    /// </summary>
    public class DiskChangesSearcher : ISearchChanges
    {
        public DiskChangesSearcher(
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            MovedMatchingOptions matchingOptions,
            IWorkspaceTreeHandler treeHandler,
            ICloakedFilter cloakedFilter,
            IIgnoredFilter ignoredFilter,
            IHiddenChangesFilter hiddenChangedFilter,
            IChangesContentDownloader downloader,
            FsReader.IFsNodeReader fsReader)
        {
            mWkInfo = wkInfo;
            mOptions = options;
            // Built here rather than passed in. The same checker goes to every ProcessChange call
            // and to SplitModifiedMovedChanges.
            mFileTypeChecker = new FileTypeChecker(GlobalConfig.Instance, wkInfo, true);
            mTreeHandler = treeHandler;
            mCloakedFilter = cloakedFilter;
            // Derived from the options once. It decides which change types every later step keeps,
            // and it also feeds the NeedPrivates object created for each search.
            mTypesToSearch = TypesToSearch.Get(options);
            mIgnoredFilter = ignoredFilter;
            mHiddenChangedFilter = hiddenChangedFilter;
            mDownloader = downloader;
            mMatchingOptions = matchingOptions;
            // Wraps the injected reader. The walk uses its GetFsNodeFromPath for single paths and
            // GetNodesHashed to list a directory's entries by name.
            mFsReader = new FsReader(fsReader);
        }

        /// <summary>
        /// Searches the whole workspace: the client path is the root, and the recursion depth is
        /// unlimited.
        /// </summary>
        List<ChangeInfo> ISearchChanges.Search(
            ref WorkspaceStatusTimes statusTimes,
            out List<FileWithContentUnchangedAndTimestampModified> unchangedFiles)
        {
            // The fixed path is used both as the walk root and as the key for tree lookups. It is
            // also the basePath that decides whether a moved destination counts as outside the
            // search.
            string fixedPath = FixWindowsRootVolumePath.Fix(mWkInfo.ClientPath);

            return ((ISearchChanges)this).SearchOnPath(
                fixedPath, RecursionDepth.Infinity,
                ref statusTimes, out unchangedFiles);
        }

        /// <summary>
        /// The out list receives files that CheckChanged found with bContentChanged set but not
        /// counted as changed, each with its disk timestamp.
        /// </summary>
        List<ChangeInfo> ISearchChanges.SearchOnPath(
            string fixedPath, RecursionDepth depth,
            ref WorkspaceStatusTimes statusTimes,
            out List<FileWithContentUnchangedAndTimestampModified> fileTimestamps)
        {
            // Set before anything else so the out parameter is valid on every early return.
            // Passing a non-null list is what turns on collection of these files in
            // ProcessChanges.
            fileTimestamps = new List<FileWithContentUnchangedAndTimestampModified>();

            // TickCount is in milliseconds, so each difference below is the elapsed time of one
            // phase.
            int start = System.Environment.TickCount;

            List<ChangeInfo> changes = GetChanges(
                fixedPath, depth, mWkInfo, mOptions, mIgnoredFilter, mCloakedFilter,
                mTypesToSearch, mHiddenChangedFilter, mTreeHandler,
                mFsReader, mFileTypeChecker, new NeedPrivates(mTypesToSearch),
                fileTimestamps);

            statusTimes.GettingChanges = System.Environment.TickCount - start;
            mLog.DebugFormat("GettingChanges: {0}", statusTimes.GettingChanges);

            if (changes == null)
                return changes;

            // With no changes there is nothing to pair as moves or to split, so both later phases
            // and their timings are skipped.
            if (changes.Count == 0)
                return changes;

            start = System.Environment.TickCount;

            int downloadMatchCandidatesTime;

            // Move detection reports its download time separately so that it can be kept apart
            // from the matching time.
            ProcessMoved(changes, mWkInfo.IsDynamic,
                mDownloader,
                mTypesToSearch,
                mOptions,
                mMatchingOptions,
                out downloadMatchCandidatesTime);

            statusTimes.DownloadingMovedMatchCandidates = downloadMatchCandidatesTime;
            // The matching time excludes downloading. Example: 500 ms in ProcessMoved with 120 ms
            // spent downloading candidates gives MatchingMoved = 380.
            statusTimes.MatchingMoved = System.Environment.TickCount - start - downloadMatchCandidatesTime;
            mLog.DebugFormat("ProcessingMoved: {0} "+
                "(downloading match candidates: {1}, match overhead: {2})",
                statusTimes.ProcessingMoved,
                statusTimes.DownloadingMovedMatchCandidates,
                statusTimes.MatchingMoved);

            start = System.Environment.TickCount;

            // Runs only after moves are resolved, so it sees the final Moved and Changed flags.
            SplitModifiedMovedChanges.Split(changes,
                mOptions,
                mTypesToSearch,
                mFileTypeChecker);

            statusTimes.SplittingChanges = System.Environment.TickCount - start;
            mLog.DebugFormat("SplitModifiedMovedChanges: {0}", statusTimes.SplittingChanges);

            return changes;
        }

        /// <summary>
        /// Tells whether the walk must descend into an ignored directory. The checks run in a fixed
        /// order: CutIgnored wins even over ShowIgnored, and ShowIgnored alone is enough. Otherwise
        /// both a filter and FindPrivates are needed, and then the filter decides whether there are
        /// relevant exceptions beneath the path. Example: options with neither Cut nor Show, a
        /// filter, and FindPrivates set give the filter's HasRelevantExceptionsUnderPath answer.
        /// </summary>
        public static bool AreIgnoreChildrenNeeded(
            string path,
            IIgnoredFilter ignoredFilter,
            WorkspaceStatusOptions options)
        {
            if (OptionEnabled.Is(options, WorkspaceStatusOptions.CutIgnored))
                return false;

            if (OptionEnabled.Is(options, WorkspaceStatusOptions.ShowIgnored))
                return true;

            if (ignoredFilter == null)
                return false;

            if (!OptionEnabled.Is(options, WorkspaceStatusOptions.FindPrivates))
                return false;

            return ignoredFilter.HasRelevantExceptionsUnderPath(path);
        }

        /// <summary>
        /// Reads the disk node, then holds the workspace reader lock for every tree read and for
        /// the whole ProcessChanges call, and finally logs the StatTimer totals.
        /// </summary>
        internal static List<ChangeInfo> GetChanges(
            string fixedPath,
            RecursionDepth depth,
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            IIgnoredFilter ignoredFilter,
            ICloakedFilter cloakedFilter,
            ChangeTypes typesToSearch,
            IHiddenChangesFilter hiddenChangedFilter,
            IWorkspaceTreeHandler treeHandler,
            FsReader fsReader,
            FileTypeChecker fileTypeChecker,
            INeedPrivates needPrivates,
            List<FileWithContentUnchangedAndTimestampModified> unchangedFiles)
        {
            // The timers are reset first so that the totals logged at the end describe this call.
            StatTimer.Reset();

            // With SkipNotOnDisk, a path missing on disk yields an empty list, and no lock is
            // taken.
            if (OptionEnabled.Is(options, WorkspaceStatusOptions.SkipNotOnDisk) &&
                !BaseServices.IsOnDisk(fixedPath))
            {
                return new List<ChangeInfo>();
            }

            int start = System.Environment.TickCount;
            // The disk node is read before the lock is acquired. Only tree reads happen under the
            // lock.
            FsNode fsNode = fsReader.GetFsNodeFromPath(fixedPath);

            mLog.DebugFormat("GetFsNodeFromPath: {0}", System.Environment.TickCount - start);

            start = System.Environment.TickCount;

            List<ChangeInfo> changes;

            // ProcessChanges waits for all its walker tasks, so the lock covers every tree read
            // they make. The finally block releases it even when a walker throws.
            treeHandler.AcquireReaderLock(wkInfo);
            try
            {
                // This "Unsafe" getter is called only while the reader lock above is held.
                WorkspaceTreeNode wkNode =
                    treeHandler.UnsafeGetInternalWorkspaceTreeNode(wkInfo, fixedPath);

                mLog.DebugFormat("GetWorkspaceTreeNode: {0}", System.Environment.TickCount - start);

                start = System.Environment.TickCount;

                TreeChangedNode chgNode = SearchChanges.GetTreeChangedNode(
                    wkInfo, fixedPath, treeHandler);

                mLog.DebugFormat("GetTreeChangedNode: {0}", System.Environment.TickCount - start);

                changes = ProcessChanges(
                    fixedPath, fsNode,
                    wkNode, chgNode, depth,
                    wkInfo, options,
                    ignoredFilter, cloakedFilter, typesToSearch, hiddenChangedFilter,
                    treeHandler, fsReader, fileTypeChecker,
                    needPrivates, unchangedFiles);
            }
            finally
            {
                treeHandler.ReleaseReaderLock(wkInfo);
            }

            // Each timer line shows total milliseconds and hit count. The tab depth mirrors which
            // timer runs inside which.
            mLog.Debug("-------ProcessChanges:--------");
            mLog.DebugFormat("\ttimerProcessChange {0} ms, {1} times",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerProcessChange),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerProcessChange));
            mLog.DebugFormat("\t\ttimerIsBinaryPath {0} ms, {1} times",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerIsBinaryPath),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerIsBinaryPath));
            mLog.DebugFormat("\t\t\ttimerIsBinaryTypePredictor {0} ms, {1} times",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerIsBinaryTypePredictor),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerIsBinaryTypePredictor));
            mLog.DebugFormat("\ttimerGetChangeTypes {0} ms, {1} times",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerGetChangeTypes),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerGetChangeTypes));
            mLog.DebugFormat("\t\ttimerGetIgnoredTypes {0} ms, {1} times",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerGetIgnoredTypes),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerGetIgnoredTypes));
            mLog.DebugFormat("\t\ttimerGetCloakedTypes {0} ms, {1} times",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerGetCloakedTypes),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerGetCloakedTypes));
            mLog.DebugFormat("\t\ttimerCheckChanged {0} ms, {1} times",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerCheckChanged),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerCheckChanged));
            mLog.DebugFormat("\t\t\ttimerChangedCalcHash {0} ms, {1} times",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerChangedCalcHash),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerChangedCalcHash));
            mLog.DebugFormat("\t\ttimerGetHiddenTypes {0} ms, {1} times",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerGetHiddenTypes),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerGetHiddenTypes));
            mLog.DebugFormat("\ttimerGetFsNodes {0} ms, {1} times",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerGetFsNodes),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerGetFsNodes));

            return changes;
        }

        /// <summary>
        /// Runs a parallel walk when the path is a directory and depth is not None. Otherwise it
        /// classifies the single node. Results go into a ConcurrentBag, so the order of the
        /// returned list is not defined.
        /// </summary>
        protected internal static List<ChangeInfo> ProcessChanges(
            string path,
            FsNode fsNode,
            WorkspaceTreeNode wkNode,
            TreeChangedNode chgNode,
            RecursionDepth depth,
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            IIgnoredFilter ignoredFilter,
            ICloakedFilter cloakedFilter,
            ChangeTypes typesToSearch,
            IHiddenChangesFilter hiddenChangedFilter,
            IWorkspaceTreeHandler treeHandler,
            FsReader fsReader,
            FileTypeChecker fileTypeChecker,
            INeedPrivates needPrivates,
            List<FileWithContentUnchangedAndTimestampModified> unchangedFiles)
        {
            int start = System.Environment.TickCount;

            try
            {
                ConcurrentBag<ChangeInfo> changes = new ConcurrentBag<ChangeInfo>();

                // The bag exists only when the caller passed a list. A null here flows down to
                // CheckChanged, which then skips collecting files.
                ConcurrentBag<FileWithContentUnchangedAndTimestampModified> safeUnchangedFiles =
                    unchangedFiles == null ? null :
                    new ConcurrentBag<FileWithContentUnchangedAndTimestampModified>();

                // A directory searched with depth None takes the else branch, so only the
                // directory itself is reported.
                if (!depth.Equals(RecursionDepth.None) && IsDirectory(fsNode, wkNode))
                {
                    // Used as a concurrent set. Keys are parent paths of directories that
                    // ProcessChange recorded as a real change; the values are always null.
                    ConcurrentDictionary<string, object> dirWithChanges =
                        new ConcurrentDictionary<string, object>();

                    // Holds directories whose DirWithChanges state could not be settled during the
                    // walk because some child directory was still queued.
                    ConcurrentStack<ProcessDirInfo> pendingDirsToProcess = new ConcurrentStack<ProcessDirInfo>();

                    using (PendingDirsToWalk pendingDirsToWalk = new PendingDirsToWalk())
                    {
                        // The root is seeded with no parent mount and a removed level of 0.
                        pendingDirsToWalk.PendingDirsInfo.Add(new WalkDirInfo(path, fsNode, wkNode, chgNode, null, 0, depth));

                        // The counter tracks directories that were queued but not yet finished,
                        // starting with the root. A directory adds its subdirectories to the
                        // counter before WalkTree subtracts that directory, so the counter reaches
                        // zero only when no work is left.
                        pendingDirsToWalk.NumPendingDirs = 1;

                        // The number of walkers is capped at six. Example: 4 processors give 4
                        // tasks, and 16 processors give 6.
                        int numDirProcessors = Math.Min(6, Environment.ProcessorCount);

                        Task[] walkerTasks = new Task[numDirProcessors];

                        for (int i = 0; i < numDirProcessors; i++)
                        {
                            // Every task shares the same queue, bags, set and stack. The lambda
                            // captures them, along with all the other arguments.
                            walkerTasks[i] = Task.Run(() => WalkTree(
                                pendingDirsToWalk, changes, path,
                                wkInfo, options, ignoredFilter, cloakedFilter, typesToSearch, hiddenChangedFilter,
                                treeHandler, fsReader, fileTypeChecker, needPrivates,
                                safeUnchangedFiles, dirWithChanges, pendingDirsToProcess));
                        }

                        try
                        {
                            Task.WaitAll(walkerTasks);
                        }
                        catch (AggregateException ae)
                        {
                            // When one walker fails, it completes the queue, and other walkers may
                            // then fail with InvalidOperationException when they add to it, or
                            // with cancellation. Those are filtered out so that the first
                            // root-cause exception is rethrown. If only such exceptions exist, the
                            // first inner exception is used.
                            ae = ae.Flatten();
                            Exception innerException = ae.InnerExceptions.Where(
                                e => !(e is InvalidOperationException) && !(e is OperationCanceledException))
                                .FirstOrDefault();
                            throw innerException ?? ae.InnerException;
                        }
                    }

                    // Runs only after every walker has finished, so dirWithChanges now holds
                    // everything the walk recorded. Items are handled longest path first, so a
                    // child is always handled before its parent. A directory is marked
                    // DirWithChanges only if one of its children was recorded in dirWithChanges
                    // before this directory is handled.
                    List<ProcessDirInfo> pendingDirs = pendingDirsToProcess
                        .OrderByDescending(d => d.Path.Length).ToList();
                    // Sorting by path length is enough for this order, because a child's path is
                    // its parent's path plus a separator and a name. The loop runs on one thread.
                    foreach (ProcessDirInfo processDirInfo in pendingDirs)
                    {
                        ProcessPendingDir(
                            processDirInfo.Path, processDirInfo.FsNode, processDirInfo.WkNode, processDirInfo.ChgNode,
                            processDirInfo.Types, processDirInfo.IsEmptyDir, processDirInfo.Mount, processDirInfo.ParentMount, processDirInfo.RemovedLvl,
                            path, changes, wkInfo, options, typesToSearch,
                            treeHandler, fsReader, fileTypeChecker, dirWithChanges);
                    }
                }
                else
                {
                    // Used for a non-directory root or a depth of None. The result flag is
                    // ignored, since no DirWithChanges state is needed for a single node.
                    ProcessNonDirNode(
                        path, fsNode,
                        wkNode, chgNode, null, 0, depth,
                        changes, path, wkInfo, options, ignoredFilter, cloakedFilter, typesToSearch, hiddenChangedFilter,
                        treeHandler, fsReader, fileTypeChecker, needPrivates, safeUnchangedFiles);
                }

                // Copied into the caller's list only after every walker has finished.
                if (unchangedFiles != null)
                    unchangedFiles.AddRange(safeUnchangedFiles);

                return changes.ToList();
            }
            finally
            {
                mLog.DebugFormat("Process changes: {0}", System.Environment.TickCount - start);
            }
        }

        /// <summary>
        /// Each walker loop takes directories until the queue is completed and empty. TryTake with
        /// an infinite timeout blocks while other walkers may still queue work. On any failure the
        /// queue is completed so the other walkers wake up and stop instead of blocking forever;
        /// the failure is then logged and rethrown to Task.WaitAll.
        /// </summary>
        static void WalkTree(
            PendingDirsToWalk pendingDirsToWalk,
            ConcurrentBag<ChangeInfo> changes,
            string basePath,
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            IIgnoredFilter ignoredFilter,
            ICloakedFilter cloakedFilter,
            ChangeTypes typesToSearch,
            IHiddenChangesFilter hiddenChangedFilter,
            IWorkspaceTreeHandler treeHandler,
            FsReader fsReader,
            FileTypeChecker fileTypeChecker,
            INeedPrivates needPrivates,
            ConcurrentBag<FileWithContentUnchangedAndTimestampModified> unchangedFiles,
            ConcurrentDictionary<string, object> dirWithChanges,
            ConcurrentStack<ProcessDirInfo> pendingDirsToProcess)
        {
            try
            {
                WalkDirInfo info;
                while (pendingDirsToWalk.PendingDirsInfo.TryTake(out info, Timeout.Infinite))
                {
                    try
                    {
                        ProcessDirNode(
                            info.Path, info.FsNode,
                            info.WkNode, info.ChgNode, info.ParentMount, info.RemovedLvl, info.Depth,
                            changes, basePath, wkInfo, options, ignoredFilter, cloakedFilter, typesToSearch, hiddenChangedFilter,
                            treeHandler, fsReader, fileTypeChecker, needPrivates, unchangedFiles, pendingDirsToWalk, dirWithChanges, pendingDirsToProcess);

                        // Example: the root queues 3 subdirectories, so the counter goes 1 → 4,
                        // and this decrement leaves 3, so the walker goes on. The walker whose
                        // decrement reaches 0 completes the queue, which makes every blocked
                        // TryTake return false.
                        if (Interlocked.Decrement(ref pendingDirsToWalk.NumPendingDirs) != 0)
                            continue;

                        pendingDirsToWalk.PendingDirsInfo.CompleteAdding();
                        return;
                    }
                    catch
                    {
                        pendingDirsToWalk.PendingDirsInfo.CompleteAdding();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error walking tree: {0}{1}{2}", ex.Message, Environment.NewLine, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Classifies one file-like node and records it. It returns true only when the recorded
        /// entry is a real change, meaning more than Ignored, Cloaked or UpToDate; callers use that
        /// to mark their directory as changed.
        /// </summary>
        static bool ProcessNonDirNode(
            string path,
            FsNode fsNode,
            WorkspaceTreeNode wkNode,
            TreeChangedNode chgNode,
            Mount.MountPointWithPath parentMount,
            int removedLvl,
            RecursionDepth depth,
            ConcurrentBag<ChangeInfo> changes,
            string basePath,
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            IIgnoredFilter ignoredFilter,
            ICloakedFilter cloakedFilter,
            ChangeTypes typesToSearch,
            IHiddenChangesFilter hiddenChangedFilter,
            IWorkspaceTreeHandler treeHandler,
            FsReader fsReader,
            FileTypeChecker fileTypeChecker,
            INeedPrivates needPrivates,
            ConcurrentBag<FileWithContentUnchangedAndTimestampModified> unchangedFiles)
        {
            ChangeTypes types = DoGetChangeTypes(
                path, fsNode, wkNode, chgNode, wkInfo.IsDynamic, ignoredFilter, cloakedFilter,
                typesToSearch, OptionEnabled.Is(options,
                WorkspaceStatusOptions.SkipCheckIsCheckedoutChanged),
                hiddenChangedFilter,
                unchangedFiles);

            // Private items are dropped without a record when they are not needed. The method then
            // returns false, so they never make their directory changed.
            if (ChangeTypesOperator.AreAllSet(types, ChangeTypes.Private) && !needPrivates.NeedPrivates(path))
                return false;

            // The mount point is resolved for this node from its parent's mount and is stored in
            // the change.
            Mount.MountPointWithPath mount = SearchChanges.UnsafeWorkspaceGetMountPoint(
                path, chgNode, wkNode, parentMount, treeHandler, wkInfo);

            return ProcessChange(
                path, fsNode, wkNode, chgNode,
                types, true, mount, parentMount,
                removedLvl, changes,
                basePath, wkInfo, options, typesToSearch,
                treeHandler, fsReader, fileTypeChecker);
        }

        /// <summary>
        /// Classifies one queued directory and, when allowed, handles its children in three groups.
        /// First come removed children from the changed tree, then controlled children matched
        /// against disk, and last the disk entries left unmatched. Their results merge through
        /// Math.Max into the directory's child state. Unknown means some subdirectory is still
        /// queued: with DirWithChanges searched, the directory is then deferred instead of
        /// recorded.
        /// </summary>
        static void ProcessDirNode(
            string path,
            FsNode fsNode,
            WorkspaceTreeNode wkNode,
            TreeChangedNode chgNode,
            Mount.MountPointWithPath parentMount,
            int removedLvl,
            RecursionDepth depth,
            ConcurrentBag<ChangeInfo> changes,
            string basePath,
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            IIgnoredFilter ignoredFilter,
            ICloakedFilter cloakedFilter,
            ChangeTypes typesToSearch,
            IHiddenChangesFilter hiddenChangedFilter,
            IWorkspaceTreeHandler treeHandler,
            FsReader fsReader,
            FileTypeChecker fileTypeChecker,
            INeedPrivates needPrivates,
            ConcurrentBag<FileWithContentUnchangedAndTimestampModified> unchangedFiles,
            PendingDirsToWalk pendingDirsToWalk,
            ConcurrentDictionary<string, object> dirWithChanges,
            ConcurrentStack<ProcessDirInfo> pendingDirsToProcess)
        {
            ChangeTypes types = DoGetChangeTypes(
                path, fsNode, wkNode, chgNode, wkInfo.IsDynamic, ignoredFilter, cloakedFilter,
                typesToSearch, OptionEnabled.Is(options,
                WorkspaceStatusOptions.SkipCheckIsCheckedoutChanged),
                hiddenChangedFilter,
                unchangedFiles);

            // A private directory that is not needed is skipped along with its whole subtree.
            // Nothing is recorded or queued, but WalkTree still counts the directory as finished.
            if (!ChangeTypesOperator.AreAllSet(types, ChangeTypes.Private) ||
                needPrivates.NeedPrivates(path))
            {
                types = SearchChanges.CheckOutOfDateStructureNode(
                    types,
                    chgNode);

                Mount.MountPointWithPath mount = SearchChanges.UnsafeWorkspaceGetMountPoint(
                    path, chgNode, wkNode, parentMount, treeHandler, wkInfo);

                DirChildrenChanges dirChildrenChanges = DirChildrenChanges.WithoutChanges;
                bool bIsEmptyDir = true;

                if (NeedToProcessChildren(path, types, fsNode, wkNode, depth, options, needPrivates, ignoredFilter))
                {
                    // When the directory is locally deleted, its controlled and removed children
                    // get a removed level one higher than the directory's own. Local children
                    // receive the directory's own removedLvl.
                    int childRemovedLvl = removedLvl;
                    if (ChangeTypesOperator.AreAllSet(types, ChangeTypes.LocallyDeleted))
                        childRemovedLvl++;

                    // Removed children are handled unless the directory is locally deleted and
                    // local moves are not being calculated.
                    if (NeedToProcessRemovedChildren(types, options))
                    {
                        if (ProcessControlledRemovedChildren(
                            path, chgNode, childRemovedLvl, mount,
                            changes, basePath, wkInfo, options,ignoredFilter, cloakedFilter, typesToSearch, hiddenChangedFilter,
                            treeHandler, fsReader, fileTypeChecker))
                        {
                            dirChildrenChanges = DirChildrenChanges.WithChanges;
                        }
                    }

                    int start = System.Environment.TickCount;

                    // A directory missing on disk gets an empty listing, so every controlled child
                    // is then seen as missing.
                    Dictionary<string, FsNode> localChildren = fsNode.IsMissing ?
                        new Dictionary<string, FsNode>(0) : fsReader.GetNodesHashed(path);

                    StatTimer.UpdateTimer(StatTimer.KnownTimers.timerGetFsNodes, start);

                    // Computed before ProcessControlledChildren removes matched entries from
                    // localChildren. Computed afterwards, a folder holding only controlled items
                    // could wrongly look empty.
                    bIsEmptyDir = IsEmptyDir(localChildren, wkNode);

                    // With depth Children, subdirectories are still queued and reported, but with
                    // None, so NeedToProcessChildren stops them from descending. Example: a search
                    // on /w with Children queues /w/a with None.
                    RecursionDepth childrenDepth =
                        depth == RecursionDepth.Children ? RecursionDepth.None : depth;

                    // The byte values order the states as WithoutChanges 0, Unknown 1, WithChanges
                    // 2. Example: WithChanges from removed children, merged with Unknown from
                    // controlled children, stays WithChanges.
                    dirChildrenChanges = (DirChildrenChanges)Math.Max(
                        (byte)dirChildrenChanges,
                        (byte)ProcessControlledChildren(
                            path, wkNode, chgNode, mount,
                            changes, childRemovedLvl, localChildren, childrenDepth,
                            basePath, wkInfo, options, ignoredFilter, cloakedFilter, typesToSearch, hiddenChangedFilter,
                            treeHandler, fsReader, fileTypeChecker, needPrivates, unchangedFiles, pendingDirsToWalk));

                    // Must run after ProcessControlledChildren. What is left in localChildren then
                    // is only disk entries with no workspace node, and these are classified as
                    // Private or Ignored.
                    dirChildrenChanges = (DirChildrenChanges)Math.Max(
                        (byte)dirChildrenChanges,
                        (byte)ProcessLocalChildren(
                            path, mount, changes, removedLvl, localChildren, childrenDepth,
                            basePath, wkInfo, options, ignoredFilter, cloakedFilter, typesToSearch, hiddenChangedFilter,
                            treeHandler, fsReader, fileTypeChecker, needPrivates, unchangedFiles, pendingDirsToWalk));
                }

                bool shouldSearchDirWithChanges = ChangeTypesOperator.AreAllSet(
                    typesToSearch, ChangeTypes.DirWithChanges);

                // The answer depends on subdirectories still in the queue. The directory is
                // therefore pushed unrecorded, and ProcessPendingDir later records it and marks
                // its parent.
                if (shouldSearchDirWithChanges && dirChildrenChanges == DirChildrenChanges.Unknown)
                {
                    pendingDirsToProcess.Push(new ProcessDirInfo(path, fsNode ,wkNode, chgNode, types, bIsEmptyDir, mount, parentMount, removedLvl));
                    return;
                }

                // The flag is added only for a known WithChanges state. When DirWithChanges is not
                // searched, Unknown leaves it off.
                if (dirChildrenChanges == DirChildrenChanges.WithChanges)
                    types |= ChangeTypes.DirWithChanges;

                // A directory that was not recorded as a real change does not mark its parent.
                if (!ProcessChange(
                    path, fsNode, wkNode, chgNode,
                    types, bIsEmptyDir, mount, parentMount,
                    removedLvl, changes,
                    basePath, wkInfo, options, typesToSearch,
                    treeHandler, fsReader, fileTypeChecker))
                    return;

                if (!shouldSearchDirWithChanges)
                    return;

                // Marks the parent as having a changed child. A deferred parent picks this up
                // after the walk, even when this line ran before the parent was deferred, because
                // the set lasts for the whole search.
                dirWithChanges[Path.GetDirectoryName(path)] = null;
                return;
            }
        }

        /// <summary>
        /// Records a deferred directory after the walk. Example: /w/a holds only subdirectory b,
        /// and b holds a changed file. During the walk, b gets WithChanges and adds /w/a to the
        /// set, while a is deferred as Unknown. Here a finds its key, gains DirWithChanges, is
        /// recorded, and adds /w.
        /// </summary>
        static void ProcessPendingDir(
            string path,
            FsNode fsNode,
            WorkspaceTreeNode wkNode,
            TreeChangedNode chgNode,
            ChangeTypes types,
            bool bIsEmptyDir,
            Mount.MountPointWithPath mount,
            Mount.MountPointWithPath parentMount,
            int removedLvl,
            string basePath,
            ConcurrentBag<ChangeInfo> changes,
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            ChangeTypes typesToSearch,
            IWorkspaceTreeHandler treeHandler,
            FsReader fsReader,
            FileTypeChecker fileTypeChecker,
            ConcurrentDictionary<string, object> dirWithChanges)
        {
            if (dirWithChanges.ContainsKey(path))
                types |= ChangeTypes.DirWithChanges;

            // The key is removed once it has been consumed.
            dirWithChanges.TryRemove(path, out _);

            if (!ProcessChange(
                path, fsNode, wkNode, chgNode,
                types, bIsEmptyDir, mount, parentMount,
                removedLvl, changes,
                basePath, wkInfo, options, typesToSearch,
                treeHandler, fsReader, fileTypeChecker))
                return;

            // Parents come later in the sorted order, so a change marks ancestors level by level.
            dirWithChanges[Path.GetDirectoryName(path)] = null;
        }

        /// <summary>
        /// Handles disk entries that have no workspace node. Subdirectories are queued with null
        /// tree nodes, and files are classified at once. The result is WithChanges if any file was
        /// a real change, otherwise Unknown if any directory was queued, otherwise WithoutChanges.
        /// </summary>
        static DirChildrenChanges ProcessLocalChildren(
            string path,
            Mount.MountPointWithPath mount,
            ConcurrentBag<ChangeInfo> changes,
            int removedLvl,
            Dictionary<string, FsNode> localChildren,
            RecursionDepth childrenDepth,
            string basePath,
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            IIgnoredFilter ignoredFilter,
            ICloakedFilter cloakedFilter,
            ChangeTypes typesToSearch,
            IHiddenChangesFilter hiddenChangedFilter,
            IWorkspaceTreeHandler treeHandler,
            FsReader fsReader,
            FileTypeChecker fileTypeChecker,
            INeedPrivates needPrivates,
            ConcurrentBag<FileWithContentUnchangedAndTimestampModified> unchangedFiles,
            PendingDirsToWalk pendingDirsToWalk)
        {
            // A null or empty listing means no changes and nothing is queued.
            if (localChildren == null || localChildren.Count == 0)
                return DirChildrenChanges.WithoutChanges;

            DirChildrenChanges dirChildrenChanges = DirChildrenChanges.WithoutChanges;

            foreach (FsNode localChild in localChildren.Values)
            {
                string childPath = Path.Combine(path, localChild.Name);

                if (IsDirectory(localChild, null))
                {
                    // The counter is raised before the item is added. A walker can therefore never
                    // see the counter at zero while this item is still pending.
                    Interlocked.Increment(ref pendingDirsToWalk.NumPendingDirs);
                    pendingDirsToWalk.PendingDirsInfo.Add(new WalkDirInfo(childPath, localChild, null, null, mount, removedLvl, childrenDepth));

                    // Once WithChanges is set, a later queued subdirectory does not lower the
                    // state to Unknown.
                    if (dirChildrenChanges == DirChildrenChanges.WithChanges)
                        continue;

                    dirChildrenChanges = DirChildrenChanges.Unknown;
                    continue;
                }

                if (!ProcessNonDirNode(
                    childPath, localChild,
                    null, null, mount, removedLvl, childrenDepth,
                    changes, basePath, wkInfo, options, ignoredFilter, cloakedFilter, typesToSearch, hiddenChangedFilter,
                    treeHandler, fsReader, fileTypeChecker, needPrivates, unchangedFiles))
                    continue;

                dirChildrenChanges = DirChildrenChanges.WithChanges;
            }

            return dirChildrenChanges;
        }

        /// <summary>
        /// Walks the controlled children of a directory and pairs each with the disk entry of the
        /// same name. Every matched disk entry is removed from localChildren so that
        /// ProcessLocalChildren skips it. Subdirectories are queued, and other children are
        /// classified now; the result follows the same rule as ProcessLocalChildren.
        /// </summary>
        static DirChildrenChanges ProcessControlledChildren(
            string path,
            WorkspaceTreeNode wkNode,
            TreeChangedNode chgNode,
            Mount.MountPointWithPath mount,
            ConcurrentBag<ChangeInfo> changes,
            int childRemovedLvl,
            Dictionary<string, FsNode> localChildren,
            RecursionDepth childrenDepth,
            string basePath,
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            IIgnoredFilter ignoredFilter,
            ICloakedFilter cloakedFilter,
            ChangeTypes typesToSearch,
            IHiddenChangesFilter hiddenChangedFilter,
            IWorkspaceTreeHandler treeHandler,
            FsReader fsReader,
            FileTypeChecker fileTypeChecker,
            INeedPrivates needPrivates,
            ConcurrentBag<FileWithContentUnchangedAndTimestampModified> unchangedFiles,
            PendingDirsToWalk pendingDirsToWalk)
        {
            // A directory with no controlled children leaves localChildren untouched and reports
            // no changes.
            if (!SearchChanges.HasChildren(wkNode))
                return DirChildrenChanges.WithoutChanges;

            // A name dictionary is built only when both nodes have at least 1000 children.
            // Example: 1500 and 999 children give no cache, so lookups fall back to
            // GetChildByName.
            Dictionary<string, TreeChangedNode> changedChildrenCache =
                BuildChangedChildrenCacheIfNeeded(wkNode, chgNode);

            DirChildrenChanges dirChildrenChanges = DirChildrenChanges.WithoutChanges;

            foreach (WorkspaceTreeNode child in wkNode.Children)
            {
                FsNode localChild = FsReader.FindFsNode(localChildren, child.Name);

                // A type clash, such as a controlled file named "x" while disk has a directory
                // "x", makes the controlled item look missing. Because a missing marker is not
                // removed, the disk directory stays in localChildren and is later reported as a
                // local item.
                if (!localChild.IsMissing && !IsCompatibleType(child, localChild))
                    localChild = FsNode.Missing;

                RemoveFsNode(localChild, localChildren);

                TreeChangedNode childChgNode = GetChangedChild(
                    child.Name, chgNode, changedChildrenCache);

                string childPath = Path.Combine(path, child.Name);

                // The workspace node is passed along, so a controlled directory missing on disk is
                // still queued as a directory.
                if (IsDirectory(localChild, child))
                {
                    Interlocked.Increment(ref pendingDirsToWalk.NumPendingDirs);
                    pendingDirsToWalk.PendingDirsInfo.Add(new WalkDirInfo(childPath, localChild, child, childChgNode, mount, childRemovedLvl, childrenDepth));

                    if (dirChildrenChanges == DirChildrenChanges.WithChanges)
                        continue;

                    dirChildrenChanges = DirChildrenChanges.Unknown;
                    continue;
                }

                if (!ProcessNonDirNode(
                    childPath, localChild,
                    child, childChgNode, mount, childRemovedLvl, childrenDepth,
                    changes, basePath, wkInfo, options, ignoredFilter, cloakedFilter, typesToSearch, hiddenChangedFilter,
                    treeHandler, fsReader, fileTypeChecker, needPrivates, unchangedFiles))
                    continue;

                dirChildrenChanges = DirChildrenChanges.WithChanges;
            }

            return dirChildrenChanges;
        }

        /// <summary>
        /// Only the workspace root has no parent.
        /// </summary>
        static bool IsWorkspaceRootNode(WorkspaceTreeNode wkNode)
        {
            return wkNode.Parent == null;
        }

        /// <summary>
        /// A disk directory fits a controlled node whose revision is a directory, or a node with no
        /// revision. A disk file fits a non-directory revision, or a node with no revision and no
        /// children.
        /// </summary>
        static bool IsCompatibleType(
            WorkspaceTreeNode wkNode,
            FsNode fsNode)
        {
            if (fsNode.IsDir)
            {
                if (wkNode.RevInfo != null)
                    return wkNode.RevInfo.Type == EnumRevisionType.enDirectory;

                if (wkNode.HasChildren)
                    return true;

                return true;
            }

            if (wkNode.RevInfo != null)
                return wkNode.RevInfo.Type != EnumRevisionType.enDirectory;

            if (wkNode.HasChildren)
                return false;

            return true;
        }

        /// <summary>
        /// Turns the computed flags into a ChangeInfo and adds it to the bag. Hidden changes are
        /// dropped unless ShowHiddenChanges is set. Empty flags become UpToDate, which is then
        /// narrowed to the searched types. The return value says whether the entry is a real
        /// change, which the callers use for the DirWithChanges state.
        /// </summary>
        static bool ProcessChange(
            string path,
            FsNode fsNode,
            WorkspaceTreeNode wkNode,
            TreeChangedNode chgNode,
            ChangeTypes types,
            bool bIsEmptyDir,
            Mount.MountPointWithPath mount,
            Mount.MountPointWithPath parentMount,
            int removedLvl,
            ConcurrentBag<ChangeInfo> changes,
            string basePath,
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            ChangeTypes typesToSearch,
            IWorkspaceTreeHandler treeHandler,
            FsReader fsReader,
            FileTypeChecker fileTypeChecker)
        {
            if (!OptionEnabled.Is(options, WorkspaceStatusOptions.ShowHiddenChanges) &&
                ChangeTypesOperator.ContainsAny(types, ChangeTypes.HiddenChanged))
            {
                return false;
            }

            if (ChangeTypesOperator.IsEmpty(types))
                types |= ChangeTypes.UpToDate;

            types = SearchChanges.GetNeededTypes(
                types, typesToSearch);

            // Nothing is recorded when none of the item's flags are among the searched types.
            if (ChangeTypesOperator.IsEmpty(types))
                return false;

            int start = System.Environment.TickCount;

            try
            {
                // A moved source is recorded here only when its destination lies outside basePath.
                // In that case the entry is rebuilt from the destination: its path, workspace node
                // and disk node are read again for that path.
                if (ChangeTypesOperator.ContainsAny(types, ChangeTypes.MovedSrc))
                {
                    if (!SearchChanges.IsMovedDstOutsideBasePath(
                        chgNode, basePath, wkInfo.ClientPath))
                    {
                        return false;
                    }

                    types = SearchChanges.ReplaceMovedSrcByMovedType(types);

                    chgNode = SearchChanges.GetMovedDestination(chgNode);

                    path = chgNode.GetClientPath(wkInfo.ClientPath);

                    wkNode = treeHandler.GetWorkspaceTree(wkInfo, path, false);

                    fsNode = fsReader.GetFsNodeFromPath(path);
                }

                ChangeInfo change = CreateChange.Create(
                    path,
                    types,
                    fsNode,
                    wkNode == null ? null : wkNode.RevInfo,
                    wkNode == null ? null : wkNode.LocalInfo,
                    XlinkWorkspaceTreeNode.GetXlink(wkNode),
                    chgNode,
                    mount,
                    parentMount,
                    removedLvl,
                    wkInfo,
                    fileTypeChecker);

                // Non-directory callers pass true here.
                change.bIsEmptyDir = bIsEmptyDir;

                // Up-to-date, ignored and cloaked entries are recorded too, if searched, even
                // though the method then returns false.
                changes.Add(change);

                return IsAChange(change);
            }
            finally
            {
                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerProcessChange, start);
            }
        }

        /// <summary>
        /// Computes the flags for one node. A node with no workspace node or no revision is None
        /// when missing, Ignored when filtered, and Private otherwise. A controlled node starts
        /// from the changed tree, is LocallyDeleted when missing on disk, and otherwise gains
        /// Changed after a disk check. A changed, not checked-out node can also be HiddenChanged.
        /// </summary>
        static ChangeTypes DoGetChangeTypes(
            string path,
            FsNode fsNode,
            WorkspaceTreeNode wkNode,
            TreeChangedNode chgNode,
            bool bIsVfs,
            IIgnoredFilter ignoredFilter,
            ICloakedFilter cloakedFilter,
            ChangeTypes typesToSearch,
            bool bSkipCheckIsCheckedOutChanged,
            IHiddenChangesFilter hiddenChangedFilter,
            ConcurrentBag<FileWithContentUnchangedAndTimestampModified> unchangedFiles)
        {
            int start = System.Environment.TickCount;

            try
            {
                if (wkNode == null || wkNode.RevInfo == null)
                {
                    if (fsNode.IsMissing)
                        return ChangeTypes.None;

                    if (IsIgnored(path, ignoredFilter))
                        return ChangeTypes.Ignored;

                    return ChangeTypes.Private;
                }

                ChangeTypes types = SearchChanges.GetChangeTypes.Get(
                    path, chgNode, XlinkWorkspaceTreeNode.GetXlink(wkNode), cloakedFilter);

                // A cloaked node returns before any disk check when cloaked items are not
                // searched, so its content is never read.
                if (ChangeTypesOperator.ContainsAny(types, ChangeTypes.Cloaked) &&
                    !ChangeTypesOperator.ContainsAny(typesToSearch, ChangeTypes.Cloaked))
                    return types;

                if (fsNode.IsMissing)
                    return types | ChangeTypes.LocallyDeleted;

                if (!CheckChanged(path, types, fsNode, wkNode,
                    bIsVfs, typesToSearch, bSkipCheckIsCheckedOutChanged, unchangedFiles))
                {
                    return types;
                }

                types |= ChangeTypes.Changed;

                // A checked-out node never gets the HiddenChanged flag.
                if (ChangeTypesOperator.ContainsAny(types, ChangeTypes.CheckedOut))
                    return types;

                if (!IsHiddenChanged(path, hiddenChangedFilter))
                    return types;

                return types | ChangeTypes.HiddenChanged;
            }
            finally
            {
                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerGetChangeTypes, start);
            }
        }

        /// <summary>
        /// Decides whether to descend into a directory. Descent stops for depth None and for
        /// non-directories. It also stops for ignored directories with no needed ignore children,
        /// for unneeded private directories, and for locally deleted directories when local moves
        /// are off.
        /// </summary>
        static bool NeedToProcessChildren(
            string path,
            ChangeTypes types,
            FsNode fsNode,
            WorkspaceTreeNode wkNode,
            RecursionDepth depth,
            WorkspaceStatusOptions options,
            INeedPrivates needPrivates,
            IIgnoredFilter ignoredFilter)
        {
            if (depth == RecursionDepth.None)
                return false;

            if (!IsDirectory(fsNode, wkNode))
                return false;

            if (ChangeTypesOperator.AreAllSet(types, ChangeTypes.Ignored) &&
                !AreIgnoreChildrenNeeded(path, ignoredFilter, options))
            {
                return false;
            }

            if (ChangeTypesOperator.AreAllSet(types, ChangeTypes.Private) &&
                !needPrivates.NeedPrivates(path))
                return false;

            if (ChangeTypesOperator.AreAllSet(types, ChangeTypes.LocallyDeleted) &&
                !OptionEnabled.Is(options, WorkspaceStatusOptions.CalculateLocalMoves))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removed children of a locally deleted directory only matter when local moves are being
        /// calculated.
        /// </summary>
        static bool NeedToProcessRemovedChildren(
            ChangeTypes types, WorkspaceStatusOptions options)
        {
            return
                !ChangeTypesOperator.AreAllSet(types, ChangeTypes.LocallyDeleted) ||
                OptionEnabled.Is(options, WorkspaceStatusOptions.CalculateLocalMoves);
        }

        /// <summary>
        /// Only flags other than Ignored, Cloaked and UpToDate count as a change. Example: UpToDate
        /// alone gives false.
        /// </summary>
        static bool IsAChange(ChangeInfo change)
        {
            if (change == null)
                return false;

            return ChangeTypesOperator.ContainsOther(
                change.ChangeTypes,
                ChangeTypes.Ignored | ChangeTypes.Cloaked | ChangeTypes.UpToDate);
        }

        /// <summary>
        /// Missing markers are not keys in the listing, so there is nothing to remove for them.
        /// </summary>
        static void RemoveFsNode(
            FsNode child,
            Dictionary<string, FsNode> children)
        {
            if (children == null)
                return;

            if (child.IsMissing)
                return;

            children.Remove(child.Name);
        }

        /// <summary>
        /// With no workspace node, the disk node alone decides. The workspace root always counts as
        /// a directory.
        /// </summary>
        static bool IsDirectory(
            FsNode fsNode,
            WorkspaceTreeNode wkNode)
        {
            if (wkNode == null)
                return SearchChanges.IsDirectory(fsNode, null);

            if (IsWorkspaceRootNode(wkNode))
                return true;

            return SearchChanges.IsDirectory(fsNode, wkNode.RevInfo);
        }

        /// <summary>
        /// A directory is empty only when disk has no entries and the workspace node has no
        /// controlled children.
        /// </summary>
        static bool IsEmptyDir(
            Dictionary<string, FsNode> localChildren,
            WorkspaceTreeNode wkNode)
        {
            if (localChildren == null)
                return true;

            if (localChildren.Count > 0)
                return false;

            return wkNode == null || !wkNode.HasChildren;
        }

        /// <summary>
        /// Records changed-tree children marked Deleted or MovedSrc. They have no disk node and no
        /// workspace node, so each is passed as missing. The method returns true if any of them was
        /// recorded as a real change.
        /// </summary>
        static bool ProcessControlledRemovedChildren(
            string path,
            TreeChangedNode chgNode,
            int removedLvl,
            Mount.MountPointWithPath mount,
            ConcurrentBag<ChangeInfo> changes,
            string basePath,
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            IIgnoredFilter ignoredFilter,
            ICloakedFilter cloakedFilter,
            ChangeTypes typesToSearch,
            IHiddenChangesFilter hiddenChangedFilter,
            IWorkspaceTreeHandler treeHandler,
            FsReader fsReader,
            FileTypeChecker fileTypeChecker)
        {
            if (chgNode == null)
                return false;

            if (!chgNode.HasChildren)
                return false;

            // The loop is skipped entirely when neither deleted nor moved-source items are
            // searched.
            if (!SearchChanges.IsAnyTypeNeeded(
                ChangeTypes.Deleted | ChangeTypes.MovedSrc, typesToSearch))
                return false;

            bool bHasChanges = false;

            foreach (TreeChangedNode child in chgNode.Children)
            {
                if (!child.Deleted && !child.MovedSrc)
                    continue;

                string childPath = Path.Combine(path, child.Name);

                Mount.MountPointWithPath childMount = SearchChanges.UnsafeWorkspaceGetMountPoint(
                    childPath, child, null, mount, treeHandler, wkInfo);

                bHasChanges |= ProcessChange(
                    childPath, FsNode.Missing, null, child,
                    DoGetChangeTypes(childPath, child, cloakedFilter), true, childMount, mount,
                    removedLvl, changes, basePath, wkInfo, options, typesToSearch,
                    treeHandler, fsReader, fileTypeChecker);
            }

            return bHasChanges;
        }

        /// <summary>
        /// The variant for removed children: these have no workspace node, so no xlink is passed.
        /// </summary>
        static ChangeTypes DoGetChangeTypes(
            string childPath,
            TreeChangedNode child,
            ICloakedFilter cloakedFilter)
        {
            int start = System.Environment.TickCount;

            try
            {
                return SearchChanges.GetChangeTypes.Get(childPath, child, null, cloakedFilter);
            }
            finally
            {
                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerGetChangeTypes, start);
            }
        }

        /// <summary>
        /// Tells whether a controlled file's disk copy differs from its recorded state. It skips
        /// missing nodes, directories, the root, searches without Changed, and added items. With
        /// the skip option set, it also skips checked-out items.
        /// </summary>
        static bool CheckChanged(
            string path,
            ChangeTypes types,
            FsNode fsNode,
            WorkspaceTreeNode wkNode,
            bool bIsVfs,
            ChangeTypes typesToSearch,
            bool bSkipCheckIsCheckedOutChanged,
            ConcurrentBag<FileWithContentUnchangedAndTimestampModified> unchangedFiles)
        {
            if (fsNode.IsMissing)
                return false;

            if (fsNode.IsDir)
                return false;

            if (wkNode == null || IsWorkspaceRootNode(wkNode))
                return false;

            if (!ChangeTypesOperator.AreAllSet(typesToSearch, ChangeTypes.Changed))
                return false;

            if (ChangeTypesOperator.ContainsAny(types, ChangeTypes.Added))
                return false;

            if (bSkipCheckIsCheckedOutChanged &&
                ChangeTypesOperator.ContainsAny(types, ChangeTypes.CheckedOut))
            {
                return false;
            }

            bool bIsCheckedOut = ChangeTypesOperator.ContainsAny(types, ChangeTypes.CheckedOut);

            bool bContentChanged;

            bool bIsChanged = ChangedFileChecker.IsFsNodeChangedAndItsContentChecked(
                wkNode.LocalInfo, path, fsNode, bIsVfs, bIsCheckedOut, out bContentChanged);

            // When the checker reports bContentChanged but not bIsChanged, the path and its disk
            // timestamp are kept for the caller.
            if (unchangedFiles != null && bContentChanged && !bIsChanged)
            {
                unchangedFiles.Add(new FileWithContentUnchangedAndTimestampModified(
                    path, fsNode.LastModifiedUtc));
            }

            return bIsChanged;
        }

        /// <summary>
        /// Runs only when local moves are calculated. If no change list holds both a Private and a
        /// LocallyDeleted entry, the move searchers are skipped, and only deleted-directory cleanup
        /// and filtering run. Otherwise file moves are matched first, then directory moves, and
        /// filtering runs last.
        /// </summary>
        static void ProcessMoved(
            List<ChangeInfo> changes,
            bool bIsVfs,
            IChangesContentDownloader downloader,
            ChangeTypes typesToSearch,
            WorkspaceStatusOptions options,
            MovedMatchingOptions matchingOptions,
            out int downloadMatchCandidatesTime)
        {
            if (!OptionEnabled.Is(options, WorkspaceStatusOptions.CalculateLocalMoves))
            {
                downloadMatchCandidatesTime = 0;
                return;
            }

            if (!IsProcessMovedNeededForCandidates(changes))
            {
                CleanDeletedDirectoryChildren.Clean(changes,
                    SearchChanges.IsAnyTypeNeeded(ChangeTypes.Deleted, typesToSearch));

                FilterUnNeededChanges(changes, options);
                downloadMatchCandidatesTime = 0;
                return;
            }

            DiskFileMovedSearcher fileMovedSearcher = new DiskFileMovedSearcher(
                matchingOptions, bIsVfs, downloader);
            fileMovedSearcher.ProcessMoved(changes);

            DiskDirectoryMovedSearcher dirMovedSearcher = new DiskDirectoryMovedSearcher(
                matchingOptions, typesToSearch, bIsVfs,
                SearchChanges.IsAnyTypeNeeded(ChangeTypes.Deleted, typesToSearch));
            dirMovedSearcher.ProcessMoved(changes);

            FilterUnNeededChanges(changes, options);

            // Only the file searcher downloads match candidates, so its time is the download time
            // reported to SearchOnPath.
            downloadMatchCandidatesTime = fileMovedSearcher.GetTimeSpentDownloadingMatchCandidates();
        }

        /// <summary>
        /// The scan stops as soon as both kinds have been seen. Example: [Private, Changed] gives
        /// false, while [Private, LocallyDeleted] gives true at the second entry.
        /// </summary>
        static bool IsProcessMovedNeededForCandidates(
            IList<ChangeInfo> changes)
        {
            bool bHasCandidateDstRemoved = false;
            bool bHasCandidateSrcRemoved = false;

            foreach (ChangeInfo change in changes)
            {
                bHasCandidateDstRemoved |= ChangeTypesOperator.AreAllSet(
                    change.ChangeTypes, ChangeTypes.Private);
                bHasCandidateSrcRemoved |= ChangeTypesOperator.AreAllSet(
                    change.ChangeTypes, ChangeTypes.LocallyDeleted);

                if ((bHasCandidateDstRemoved && bHasCandidateSrcRemoved))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Strips the types the options leave out. Private, LocallyDeleted and Moved are stripped
        /// when FindPrivates, FindLocallyDeleted or FindMoved is off, and entries left with no
        /// types are removed. Example: with FindPrivates off, a Private-only entry becomes None and
        /// is removed.
        /// </summary>
        static void FilterUnNeededChanges(
            IList<ChangeInfo> changes, WorkspaceStatusOptions options)
        {
            ChangeTypes typesToIgnore = ChangeTypes.None;

            if (!OptionEnabled.Is(options, WorkspaceStatusOptions.FindPrivates))
            {
                typesToIgnore |= ChangeTypes.Private;
            }

            if (!OptionEnabled.Is(options, WorkspaceStatusOptions.FindLocallyDeleted))
            {
                typesToIgnore |= ChangeTypes.LocallyDeleted;
            }

            bool bFilterMovedWithNoSrc = false;

            if (!OptionEnabled.Is(options, WorkspaceStatusOptions.FindMoved))
            {
                typesToIgnore |= ChangeTypes.Moved;
                bFilterMovedWithNoSrc = true;
            }

            if (ChangeTypesOperator.IsEmpty(typesToIgnore))
                return;

            // Moved is taken out of the general mask because it is stripped only under the
            // condition below.
            ChangeTypes typesToIgnoreWithoutMoved =
                ChangeTypesOperator.RemoveTypes(typesToIgnore, ChangeTypes.Moved);

            // The loop walks backwards so that RemoveAt never shifts entries not yet visited.
            for (int i = changes.Count - 1; i >= 0; i--)
            {
                ChangeInfo change = changes[i];

                if (!ChangeTypesOperator.ContainsAny(change.ChangeTypes, typesToIgnore))
                    continue;

                // With FindMoved off, Moved is removed only from entries whose path is not the
                // OldPath of any LocallyMoved entry.
                if (bFilterMovedWithNoSrc &&
                    ChangeTypesOperator.AreAllSet(change.ChangeTypes, ChangeTypes.Moved) &&
                    !IsMoveSrc(change, changes))
                {
                    change.ChangeTypes = ChangeTypesOperator.RemoveTypes(
                         change.ChangeTypes, ChangeTypes.Moved);
                }

                change.ChangeTypes = ChangeTypesOperator.RemoveTypes(
                    change.ChangeTypes, typesToIgnoreWithoutMoved);

                if (!ChangeTypesOperator.AreEquals(change.ChangeTypes, ChangeTypes.None))
                    continue;

                changes.RemoveAt(i);
            }
        }

        /// <summary>
        /// Scans the whole list on every call, looking for a LocallyMoved entry whose old path
        /// matches.
        /// </summary>
        static bool IsMoveSrc(
            ChangeInfo moved, IList<ChangeInfo> changes)
        {
            foreach (ChangeInfo change in changes)
            {
                if (!ChangeTypesOperator.AreAllSet(change.ChangeTypes, ChangeTypes.LocallyMoved))
                    continue;

                if (PathHelper.IsSamePath(moved.Path, change.OldPath))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null filter means nothing is ignored. The timer runs even on that path.
        /// </summary>
        internal static bool IsIgnored(string path, IIgnoredFilter ignoredFilter)
        {
            int start = System.Environment.TickCount;

            try
            {
                if (ignoredFilter == null)
                    return false;
                return ignoredFilter.IsIgnored(path);
            }
            finally
            {
                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerGetIgnoredTypes, start);
            }
        }

        /// <summary>
        /// A null filter means nothing is a hidden change.
        /// </summary>
        static bool IsHiddenChanged(string path, IHiddenChangesFilter hiddenChangedFilter)
        {
            int start = System.Environment.TickCount;

            try
            {
                if (hiddenChangedFilter == null)
                    return false;

                return hiddenChangedFilter.IsHiddenChanged(path);
            }
            finally
            {
                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerGetHiddenTypes, start);
            }
        }

        /// <summary>
        /// The dictionary uses the path comparer, so name lookups follow the same case rules as
        /// paths.
        /// </summary>
        static Dictionary<string, TreeChangedNode> BuildChangedChildrenCacheIfNeeded(
            WorkspaceTreeNode wkNode, TreeChangedNode changedNode)
        {
            if (changedNode == null)
                return null;

            if (wkNode.ChildrenCount < 1000 || changedNode.ChildrenCount < 1000)
                return null;

            Dictionary<string, TreeChangedNode> result =
                new Dictionary<string, TreeChangedNode>(PathHelper.GetPathComparer());

            foreach (TreeChangedNode changedChild in changedNode.Children)
                result[changedChild.Name] = changedChild;

            return result;
        }

        /// <summary>
        /// Returns null when there is no changed node or no child with that name. Without a cache,
        /// GetChildByName does the search.
        /// </summary>
        static TreeChangedNode GetChangedChild(
            string name,
            TreeChangedNode changedNode,
            Dictionary<string, TreeChangedNode> cache)
        {
            if (changedNode == null)
                return null;

            if (cache == null)
                return changedNode.GetChildByName(name) as TreeChangedNode;

            TreeChangedNode result;
            return cache.TryGetValue(name, out result) ? result : null;
        }

        /// <summary>
        /// One queued directory. WkNode and ChgNode are null for directories found only on disk.
        /// </summary>
        struct WalkDirInfo
        {
            internal readonly string Path;
            internal readonly FsNode FsNode;
            internal readonly WorkspaceTreeNode WkNode;
            internal readonly TreeChangedNode ChgNode;
            internal readonly Mount.MountPointWithPath ParentMount;
            internal readonly int RemovedLvl;
            internal readonly RecursionDepth Depth;

            internal WalkDirInfo(
                string path, FsNode fsNode, WorkspaceTreeNode wkNode,
                TreeChangedNode chgNode, Mount.MountPointWithPath parentMount,
                int removedLvl, RecursionDepth depth)
            {
                Path = path;
                FsNode = fsNode;
                WkNode = wkNode;
                ChgNode = chgNode;
                ParentMount = parentMount;
                RemovedLvl = removedLvl;
                Depth = depth;
            }
        }

        /// <summary>
        /// Everything ProcessChange needs to record a deferred directory later: its flags,
        /// emptiness, mount points and removed level, all computed during the walk.
        /// </summary>
        struct ProcessDirInfo
        {
            public readonly string Path;
            public readonly FsNode FsNode;
            public readonly WorkspaceTreeNode WkNode;
            public readonly TreeChangedNode ChgNode;
            public readonly ChangeTypes Types;
            public readonly bool IsEmptyDir;
            public readonly Mount.MountPointWithPath Mount;
            public readonly Mount.MountPointWithPath ParentMount;
            public readonly int RemovedLvl;

            internal ProcessDirInfo(
                string path, FsNode fsNode, WorkspaceTreeNode wkNode,
                TreeChangedNode chgNode, ChangeTypes types, bool isEmptyDir,
                Mount.MountPointWithPath mount, Mount.MountPointWithPath parentMount, int removedLvl)
            {
                Path = path;
                FsNode = fsNode;
                WkNode = wkNode;
                ChgNode = chgNode;
                Types = types;
                IsEmptyDir = isEmptyDir;
                Mount = mount;
                ParentMount = parentMount;
                RemovedLvl = removedLvl;
            }
        }

        /// <summary>
        /// NumPendingDirs is a plain field so that Interlocked can take it by reference. Dispose
        /// releases the blocking collection once the walk ends.
        /// </summary>
        class PendingDirsToWalk : IDisposable
        {
            public void Dispose()
            {
                PendingDirsInfo.Dispose();
            }

            internal int NumPendingDirs = 0;
            internal readonly BlockingCollection<WalkDirInfo> PendingDirsInfo = new BlockingCollection<WalkDirInfo>();
        }

        /// <summary>
        /// The order of the values matters, because Math.Max on their bytes picks the strongest
        /// state.
        /// </summary>
        enum DirChildrenChanges : byte
        {
            WithoutChanges,
            Unknown,
            WithChanges,
        }

        /// <summary>
        /// The path argument is not read here. Privates are needed whenever Private or Ignored
        /// items are searched.
        /// </summary>
        protected class NeedPrivates : INeedPrivates
        {
            internal NeedPrivates(ChangeTypes typesToSearch)
            {
                mTypesToSearch = typesToSearch;
            }

            bool INeedPrivates.NeedPrivates(string path)
            {
                return ChangeTypesOperator.ContainsAny(
                    mTypesToSearch, ChangeTypes.Private | ChangeTypes.Ignored);
            }

            ChangeTypes mTypesToSearch;
        }

        /// <summary>
        /// The walk asks this for each path whether private items there, and their subtrees, should
        /// be processed.
        /// </summary>
        public interface INeedPrivates
        {
            bool NeedPrivates(string path);
        }

        protected WorkspaceStatusOptions mOptions;
        protected WorkspaceInfo mWkInfo;
        protected IWorkspaceTreeHandler mTreeHandler;
        protected ICloakedFilter mCloakedFilter;
        protected FileTypeChecker mFileTypeChecker;
        protected IIgnoredFilter mIgnoredFilter;
        protected IHiddenChangesFilter mHiddenChangedFilter;
        protected IChangesContentDownloader mDownloader;

        protected MovedMatchingOptions mMatchingOptions;

        protected FsReader mFsReader;
        /// <summary>
        /// Overwritten in the constructor from the options.
        /// </summary>
        protected ChangeTypes mTypesToSearch = ChangeTypes.None;

        /// <summary>
        /// A single logger shared by all the static helpers.
        /// </summary>
        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("WorkspaceStatus: DiskChangesSearcher");
    }
}
