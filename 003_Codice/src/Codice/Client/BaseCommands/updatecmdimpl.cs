/*
 * Runs a workspace update and turns its outcome into report lines and a list of updated items.
 * UpdateLauncher sends the request to the fast update when the flags ask for it and the workspace
 * changeset check passes; otherwise it goes to UpdateCmdImpl. UpdateCmdImpl finds the workspace
 * for the path, or each registered workspace that matches it, and takes a selector. It then runs a
 * partial update, a full update, or a merge through a controller when a full update finds pending
 * changes. The standard update locks the workspace and downloads tree metadata. It walks
 * directories and files, then cleans up and saves the tree before unlocking. All errors and
 * updated items collect in one UpdateReport, which StandardUpdateResult wraps.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Config;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.BaseCommands.Triggers;
using Codice.Client.BaseCommands.Update;
using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common.GameUI;
using Codice.Client.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Selectors;
using Codice.CM.WorkspaceServer;
using Codice.LogWrapper;
using Codice.Utils;
using UpdateProgress = Codice.Client.BaseCommands.UpdateProgress;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Every factory here leaves both trailing ReportLine flags false except two:
    /// UnresolvedXlinkError sets the first and BadPathError sets the second. The exception-based
    /// factories pass the exception message through Localization.GetCorrectExceptionMessage before
    /// storing it.
    /// </summary>
    public static class BuildUpdateReport
    {

        public static ReportLine Warning(string message, string itemPath, bool isFile)
        {
            return new ReportLine(ReportSeverity.Warning,
                message,
                itemPath,
                isFile,
                false, false);
        }

        public static ReportLine Error(string errorMessage, string itemPath, bool isFile)
        {
            return new ReportLine(ReportSeverity.Error,
                errorMessage,
                itemPath,
                isFile,
                false, false);
        }

        public static ReportLine ExceptionError(Exception exception, string itemPath, bool isFile)
        {
            return new ReportLine(ReportSeverity.Error,
                Codice.CM.Common.Localization.GetCorrectExceptionMessage(exception.Message),
                itemPath,
                isFile,
                false, false);
        }

        /// <summary>
        /// The item is always reported as a non-file here; callers cannot choose isFile.
        /// </summary>
        public static ReportLine UnresolvedXlinkError(Exception exception, string itemPath)
        {
            return new ReportLine(ReportSeverity.Error,
                Codice.CM.Common.Localization.GetCorrectExceptionMessage(exception.Message),
                itemPath, false, true, false);
        }

        public static ReportLine BadPathError(Exception exception, string itemPath, bool isFile)
        {
            return new ReportLine(ReportSeverity.Error,
                Codice.CM.Common.Localization.GetCorrectExceptionMessage(exception.Message),
                itemPath, isFile, false, true);
        }
    }

    /// <summary>
    /// Read-only view over the lists produced by one UpdateCmdImpl.Update run; a null list reads as
    /// empty.
    /// </summary>
    public class StandardUpdateResult : IUpdateResult
    {
        internal StandardUpdateResult(List<ReportLine> reportLines, List<string> updatedItems)
        {
            mReportLines = reportLines;
            mUpdatedItems = updatedItems;
        }

        /// <summary>
        /// A result counts as failed as soon as one line is at or above ReportSeverity.Error in the
        /// enum's ordering, so a report holding only warnings returns false.
        /// </summary>
        public bool HasErrors()
        {
            if (mReportLines == null || mReportLines.Count == 0)
                return false;

            foreach (ReportLine line in mReportLines)
            {
                if (line.Severity >= ReportSeverity.Error)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the stored list itself, not a copy, so changes made by the caller show up in
        /// later calls; only a null list yields a fresh empty one.
        /// </summary>
        public List<ReportLine> GetMessages()
        {
            if (mReportLines == null)
                return new List<ReportLine>();

            return mReportLines;
        }

        public List<string> GetUpdatedItems()
        {
            if (mUpdatedItems == null)
                return new List<string>();

            return mUpdatedItems;
        }

        List<ReportLine> mReportLines;
        List<string> mUpdatedItems;
    }

    /// <summary>
    /// Holds the workspace, flags and notifier for one or more Launch calls and picks the update
    /// engine per call.
    /// </summary>
    public class UpdateLauncher
    {
        public UpdateLauncher(
            WorkspaceInfo wkInfo,
            UpdateFlags flags,
            ICmdNotifier notifier)
        {
            mWkInfo = wkInfo;
            mFlags = flags;
            mNotifier = notifier;
        }

        public IUpdateResult Launch(string path)
        {
            // Passes null for format, XML config, merge controller and selector. With no
            // controller, a full update that finds pending changes throws instead of merging.
            return Launch(path, null, null, null, null);
        }

        internal IUpdateResult Launch(
            string path, string formatString, XmlOutputConfig xmlConfig,
            IRunMergeDuringUpdate mergeForUpdateController)
        {
            return Launch(path, formatString, xmlConfig,
                          mergeForUpdateController, null);
        }

        public IUpdateResult Launch(
            string path, string format, XmlOutputConfig xmlConfig,
            IRunMergeDuringUpdate controller, WorkspaceSelector selector)
        {
            // The fast path is taken only when the fast flag is set and
            // IsWorkspaceChangesetDeleted.Check returns false. If the check returns true, the
            // standard update runs even though fast was requested. The fast path ignores format,
            // xmlConfig, controller and selector.
            if (IsFastUpdate() && !IsWorkspaceChangesetDeleted.Check(mWkInfo))
                return LaunchFastUpdate();

            return LaunchStandardUpdate(
                path, format, xmlConfig,
                controller, selector);
        }

        /// <summary>
        /// Maps flags onto fast-update options: ShowStats adds Stats and NeedUpdateCloaked adds
        /// SkipCheckCloaked. A silent run gets no progress object, and the printer receives the
        /// same silent flag.
        /// </summary>
        FastUpdateResult LaunchFastUpdate()
        {
            FastUpdateCmdImpl.Options options = FastUpdateCmdImpl.Options.None;

            if (CheckUpdateFlags.ShowStats(mFlags))
                options |= FastUpdateCmdImpl.Options.Stats;

            if (CheckUpdateFlags.NeedUpdateCloaked(mFlags))
                options |= FastUpdateCmdImpl.Options.SkipCheckCloaked;

            FastUpdateProgress progress = null;
            if (!CheckUpdateFlags.IsSilent(mFlags))
                progress = new FastUpdateProgress(mNotifier);

            FastUpdateCmdImpl updateCmd = FastUpdateFactory.
                BuildFastUpdateCmdImpl(progress, null);

            FastUpdateResult result = updateCmd.Update(mWkInfo, options);

            FastUpdatePrinter printer = new FastUpdatePrinter(mNotifier);
            printer.PrintResults(result, CheckUpdateFlags.IsSilent(mFlags));
            return result;
        }

        /// <summary>
        /// A new UpdateCmdImpl is built per launch, so no report or update state carries over
        /// between launches.
        /// </summary>
        StandardUpdateResult LaunchStandardUpdate(
            string path, string format, XmlOutputConfig xmlConfig,
            IRunMergeDuringUpdate controller, WorkspaceSelector selector)
        {
            UpdateCmdImpl cmd = new UpdateCmdImpl(mNotifier, format, controller);
            return cmd.Update(path, mFlags, selector, xmlConfig);
        }

        bool IsFastUpdate()
        {
            return CheckUpdateFlags.IsFastUpdate(mFlags);
        }

        WorkspaceInfo mWkInfo;
        ICmdNotifier mNotifier;
        UpdateFlags mFlags;
    }

    /// <summary>
    /// Keeps per-run state in fields: mReport is replaced on each Update call, and mUpdateData is
    /// rebuilt for each workspace processed. An instance should therefore not run two updates at
    /// once.
    /// </summary>
    public class UpdateCmdImpl : CmdImpl
    {
        /// <summary>
        /// Empty format string and no merge controller.
        /// </summary>
        public UpdateCmdImpl(ICmdNotifier notifier)
            : this(notifier, string.Empty, null)
        {
        }

        public UpdateCmdImpl(
            ICmdNotifier notifier,
            string formatString,
            IRunMergeDuringUpdate mergeController)
            : base(notifier)
        {
            mFormatString = formatString;
            mMergeController = mergeController;
        }

        public StandardUpdateResult Update(
            String path, UpdateFlags flags)
        {
            return Update(path, flags, null, null);
        }

        internal StandardUpdateResult Update(
            String path, UpdateFlags flags, WorkspaceSelector selector, XmlOutputConfig xmlConfig)
        {
            // The report is created before RunUpdate so every workspace updated in this call
            // writes into the same one. The updated-items list is read from it only after all work
            // is done.
            mReport = new UpdateReport();
            mXmlOutputConfig = xmlConfig;

            // Failures inside the standard update are caught and become report lines. Failures
            // raised earlier propagate out of this method: no workspace, no selector, pending
            // changes on a partial update, or an unsupported merge.
            List<ReportLine> reportLines = RunUpdate(path, selector, flags);

            List<string> updatedItems = GetUpdatedItems(mReport);

            return new StandardUpdateResult(reportLines, updatedItems);
        }

        /// <summary>
        /// Allowed files and directories are handed to UpdateCommonData only when a standard update
        /// starts, so both setters must be called before Update.
        /// </summary>
        internal void SetAllowedFiles(IList files)
        {
            mAllowedFiles = files;
        }

        internal void SetAllowedDirs(IList dirs)
        {
            mAllowedDirs = dirs;
        }

        List<ReportLine> RunUpdate(string fullPath,
            WorkspaceSelector selector, UpdateFlags flags)
        {
            // If the path lies in a workspace, only that workspace is updated. Otherwise, unless
            // the single-workspace flag is set, every registered workspace matching the path is
            // tried.
            WorkspaceInfo currentWkInfo =
                CmConnection.Get().GetWorkspaceHandler().GetWorkspaceFromPath(fullPath);

            if (currentWkInfo != null)
            {
                Update(fullPath, currentWkInfo, selector, flags);
                return mReport.GetErrorReport();
            }

            // With the single-workspace flag, a path outside any workspace is an error carrying
            // the path.
            if (CheckUpdateFlags.IsSingleWorkspaceUpdate(flags))
                throw new CmException(
                    "ISNOT_WK", fullPath);

            ProcessUpdateForMultipleWorkspaces(fullPath, selector, flags);
            return mReport.GetErrorReport();
        }

        void Update(string path, WorkspaceInfo wkInfo,
            WorkspaceSelector selector, UpdateFlags flags)
        {
            // The reassignment is local. When the caller passes null, each workspace in a
            // multi-workspace run loads its own selector rather than reusing the first one found.
            if (selector == null)
            {
                selector = CmConnection.Get().GetSelectorHandler().GetSelector(
                    wkInfo, false);

                if (selector == null)
                    throw new CmException("NO_SELECTOR_ON_WKS");
            }

            // UpdatePreconditionsChecker decides from the path whether only part of the workspace
            // is updated; otherwise the whole tree from the root mount is updated.
            if (UpdatePreconditionsChecker.IsPartialUpdate(wkInfo, path))
            {
                PartialUpdate(path, wkInfo, selector, flags);
                return;
            }

            FullUpdate(wkInfo, selector, flags);
        }

        void PartialUpdate(string path, WorkspaceInfo wkInfo,
            WorkspaceSelector selector, UpdateFlags flags)
        {
            // A partial update never merges. Any pending change under the path first goes through
            // CheckIsUpToDateForChangedPartial, which may throw on its own terms. Failing that,
            // the update is refused with CannotUpdateWithPendingChangesException.
            if (UpdatePreconditionsChecker.HasChanges(wkInfo, path,
                false, mCmdNotifier))
            {
                UpdatePreconditionsChecker.CheckIsUpToDateForChangedPartial(
                    wkInfo, path, selector, flags, mCmdNotifier);
                throw new CannotUpdateWithPendingChangesException();
            }

            // The update starts from the mount that contains the given path, which may be a nested
            // mount rather than the root.
            MountPointWithPath mount = CmConnection.Get().
                GetWorkspaceTreeHandler().GetMountPointFromPath(wkInfo, path);

            RepositorySpec targetRepSpec = CmConnection.Get().
                GetSelectorHandler().GetTargetRepSpec(selector);

            ProcessStandardUpdate(
                wkInfo, mount, path, targetRepSpec, selector, flags, true);
        }

        void FullUpdate(WorkspaceInfo wkInfo, WorkspaceSelector selector, UpdateFlags flags)
        {
            // A full update always starts from the root mount "/" and later uses the workspace
            // client path as its base path.
            MountPointWithPath mount = CmConnection.Get().
                GetWorkspaceTreeHandler().GetMountPointFromCmPath(wkInfo, "/");

            RepositorySpec targetRepSpec = CmConnection.Get().
                GetSelectorHandler().GetTargetRepSpec(selector);

            // Whether modified content must be detected depends on the root mount's repository,
            // the target repository and the flags. The result is passed to HasChanges as its
            // check-changed argument.
            bool bCheckChanged = UpdatePreconditionsChecker.IsCheckChangedNeeded(
                mount.RepSpec, targetRepSpec, flags);

            if (!UpdatePreconditionsChecker.HasChanges(wkInfo, wkInfo.ClientPath,
                bCheckChanged, mCmdNotifier))
            {
                ProcessStandardUpdate(wkInfo, mount, wkInfo.ClientPath,
                    targetRepSpec, selector, flags, false);
                return;
            }

            // With pending changes the checks run in a fixed order. First the up-to-date check,
            // then the check for a merge controller, then refusal for GameUI workspaces, and only
            // then the merge.
            UpdatePreconditionsChecker.CheckIsUpToDateForChangedFull(
                wkInfo, mount.RepSpec, targetRepSpec, selector, flags, mCmdNotifier);

            if (mMergeController == null)
            {
                throw new Exception("This frontend doesn't support merge-update. You may want to try using the command line (cm update)");
            }

            if (CmConnection.Get().GetWorkspaceTreeHandler().IsGameUIWorkspace(wkInfo))
                throw new Exception(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.UpdateWithChangesFromGluonWorkspaceNotAllowed));

            ProcessUpdateWithControlledChanges(wkInfo, selector, mMergeController);
        }

        void ProcessStandardUpdate(WorkspaceInfo wkInfo,
            MountPointWithPath mount, string path,
            RepositorySpec targetRepSpec, WorkspaceSelector selector,
            UpdateFlags flags, bool bIsPartial)
        {
            // Repository info is resolved once and reused for the before- and after-update
            // triggers.
            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(targetRepSpec);

            TriggerInfo[] TriggersAfterUpdate = TriggerManager.GetAfterUpdateTriggers(repInfo);

            // When any after-update trigger exists, GenUpdateReport is forced on for this run. The
            // local flags value is what gets passed to the update data and metadata steps.
            if (TriggersAfterUpdate != null && TriggersAfterUpdate.Length > 0)
                flags |= UpdateFlags.GenUpdateReport;

            bool bShowStats = CheckUpdateFlags.ShowStats(flags);

            // Environment.TickCount is in milliseconds, and startTicks is the reference for both
            // timing logs and UpdateStatistics.Finish.
            UpdateStatistics.Start(bShowStats);
            int startTicks = System.Environment.TickCount;

            // Built before the try block because the catch and finally paths read mUpdateData,
            // including its report, message manager and tree handler.
            mUpdateData = BuildUpdateCommonData(path, wkInfo, flags);

            // Both values stay -1 if a failure happens before they are read, and those -1 values
            // still reach the after-update triggers.
            long changesetId = -1;
            long LoadedChangeset = -1;
            //Call context beacons don't work for our threads since the context is set in TLS
            CmCallContext registeredCtx = SetClientContext();

            try
            {
                // The workspace lock is the first step inside the try, so the finally block's
                // unlock pairs with it.
                InitializeUpdateOperation();

                TreeContent selectorContent = UpdateMetadataRetriever.GetSelectorContent(
                    wkInfo, path, selector, flags,
                    CmConnection.Get().GetSelectorHandler());

                changesetId = selectorContent.ChangesetId;

                LoadedChangeset = UpdateMetadataRetriever.GetLoadedChangesetId(
                    wkInfo, mount, mUpdateData.TreeHandler);

                // Compares the loaded changeset with the selector's changeset before any local
                // change is made; bIsPartial tells it whether this is a subtree update.
                UpdatePreconditionsChecker.CheckIsUpToDate(
                    wkInfo, mount, targetRepSpec, LoadedChangeset,
                    changesetId, bIsPartial, flags, mCmdNotifier);

                // Must run before PerformUpdateOperation, since it sets the tree content and the
                // WkTree that the updaters and cleanup steps use.
                FillMetadata(selectorContent, mUpdateData, flags);

                // Before-update triggers run once metadata is known but before any file on disk is
                // touched.
                TriggerManager.RunBeforeUpdateTriggers(wkInfo, repInfo,
                    path, LoadedChangeset, changesetId);

                // Example: start at 1000 ticks, metadata ready at 1300, content done at 2000. The
                // first log shows 300 ms; the second shows 1000 ms total and 700 ms processing
                // locally.
                int timeToGetMetadata = LogMetadataDownloadTime(startTicks);

                int updateContentTicks = StatTimer.GetTime();
                PerformUpdateOperation(path);
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerUpdateContent, updateContentTicks);

                LogLocalProcessingTime(timeToGetMetadata, startTicks);

                int processingFinalUpdateActionsTicks = StatTimer.GetTime();
                // Final steps run in order after the content update: remove old workspace
                // revisions, record the loaded changeset, then check for duplicate entries.
                RemoveOldWkRevs();
                UpdateLoadedChangeset();
                CheckDuplicatedItems();
                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerFinalUpdActions,
                    processingFinalUpdateActionsTicks);
            }
            catch (Exception e)
            {
                // The exception is recorded as a report line and not rethrown, so Update returns
                // normally with HasErrors true. The list this call returns is not used.
                ProcessUpdateException(path, registeredCtx, e);
            }
            finally
            {
                // Saves the tree and unlocks the workspace on both success and failure.
                FinishUpdateOperation(wkInfo);
            }

            // Statistics and after-update triggers run after a failed update too, and the triggers
            // receive the report with its error lines.
            UpdateStatistics.Finish(mCmdNotifier, bShowStats, startTicks);
            TriggerManager.ExecuteAfterUpdateTriggers(
                wkInfo, repInfo, path,
                mReport, LoadedChangeset,
                changesetId, TriggersAfterUpdate);
        }

        /// <summary>
        /// The merge source is the selector's target changeset and the destination is the changeset
        /// currently loaded at the workspace root; the controller performs the merge into the
        /// workspace.
        /// </summary>
        static void ProcessUpdateWithControlledChanges(
            WorkspaceInfo wkInfo, WorkspaceSelector selector,
            IRunMergeDuringUpdate mergeController)
        {
            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            MountPointWithPath mount = wkTreeHandler.GetMountPointFromPath(
                wkInfo, wkInfo.ClientPath);

            long currentChangeset = wkTreeHandler.GetLoadedChangeset(wkInfo, mount);

            ISelectorHandler selectorHandler = CmConnection.Get().GetSelectorHandler();

            long sourceChangeset = selectorHandler.GetTargetChangeset(selector);

            // Nothing is merged when the workspace already has the target changeset loaded.
            if (sourceChangeset == currentChangeset)
            {
                // avoid running a merge from changeset A to B if B == A
                return;
            }

            MergeSource mergeSource = BuildMergeSource(
                mount.Mount, sourceChangeset, currentChangeset);

            mergeController.ProcessMerge(wkInfo, mergeSource, mount);
        }

        /// <summary>
        /// The loaded changeset is recorded only when the update covered the workspace root.
        /// Example: client path C:\wk and base path C:\wk\src leave it unchanged.
        /// </summary>
        void UpdateLoadedChangeset()
        {
            bool isWkRootUpdated = PathHelper.IsSameCleanPath(
                mUpdateData.WkInfo.ClientPath, mUpdateData.BaseUpdatePath);

            if (!isWkRootUpdated)
                return;

            mUpdateData.TreeHandler.UpdateLoadedChangeset(
                mUpdateData.WkInfo,
                mUpdateData.UpdatedChangesetId);
        }

        /// <summary>
        /// Each matching workspace is updated from its own client path, and all write errors into
        /// the shared mReport. An exception from one workspace's preconditions stops the loop for
        /// the remaining ones.
        /// </summary>
        void ProcessUpdateForMultipleWorkspaces(string fullPath,
            WorkspaceSelector selector, UpdateFlags flags)
        {
            WorkspaceInfo[] wkList = CmConnection.Get().GetWorkspaceHandler().GetWorkspaceList();

            if (wkList == null)
                return;

            foreach (WorkspaceInfo wkInfo in wkList)
            {
                if (!PathHelper.IsContainedOn(wkInfo.ClientPath, fullPath))
                {
                    continue;
                }

                Update(wkInfo.ClientPath, wkInfo, selector, flags);
            }
        }

        /// <summary>
        /// The MessageManager combines notifier, format string, flags and XML config, and the
        /// update data writes into the shared mReport.
        /// </summary>
        UpdateCommonData BuildUpdateCommonData(string path, WorkspaceInfo wkInfo,
            UpdateFlags flags)
        {
            UpdateCommonData ret = new UpdateCommonData(path, flags,
                new MessageManager(mCmdNotifier, mFormatString, flags, mXmlOutputConfig), mReport);

            ret.WkInfo = wkInfo;
            ret.AddAllowedDirectories(mAllowedDirs);
            ret.AddAllowedFiles(mAllowedFiles);

            ret.ReadOnlySetter = ReadOnlySetter.CreateForWorkspace(wkInfo);
            return ret;
        }

        /// <summary>
        /// Unresolved xlinks are reported before the tree content is stored. The workspace tree is
        /// then wrapped with a deleter that respects the cloaked filter, which is null when cloaked
        /// items must be updated.
        /// </summary>
        static void FillMetadata(TreeContent selectorContent,
            UpdateCommonData updateData, UpdateFlags flags)
        {
            UpdateMetadataRetriever.CheckUnresolvedXlinks(selectorContent,
                updateData.MessageManager, updateData.Report);

            updateData.SetTreeContent(selectorContent);

            ICloakedFilter cloakedFilter = BuildCloakedFilter(
                updateData.WkInfo, flags);

            WorkspaceTreeNode tree = UpdateMetadataRetriever.GetWorkspaceTree(
                updateData.WkInfo, updateData.BaseUpdatePath, updateData.TreeHandler);

            updateData.WkTree = new UpdateWorkspaceTree(updateData, tree,
                new UpdateDeleter(updateData, cloakedFilter));

            mLog.DebugFormat("SolveSelector {0} ms",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerSolveSelector));
            mLog.DebugFormat("GetWorkspaceContent {0} ms",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerGetWkContent));
        }

        /// <summary>
        /// Nothing happens when the update data has no update info or revision for the path.
        /// </summary>
        void PerformUpdateOperation(string path)
        {
            if (mUpdateData.UpdInfo == null || mUpdateData.UpdInfo.RevInfo == null)
                return;

            UpdateNode node =
                new UpdateNode(mUpdateData.WkTree.GetNodeForPath(path),
                    mUpdateData.UpdInfo, new FsReader().GetFsNodeFromPath(path),
                    mUpdateData.GetBaseUpdateMount(), path);

            FileUpdater fileUpdater = new FileUpdater(mUpdateData);
            List<UpdateNode> symlinks = new List<UpdateNode>();

            if (mUpdateData.UpdInfo.IsDirectory())
            {
                DirectoryUpdater dirUpdater = new DirectoryUpdater(mUpdateData, fileUpdater);
                dirUpdater.Update(node, symlinks);

                // Directories queued in mUpdateData are processed until none remain, and the queue
                // may grow while dirUpdater.Update runs.
                while (mUpdateData.PendingDirectoriesCount > 0)
                {
                    UpdateNode pendingDir = mUpdateData.GetPendingDirectory();

                    dirUpdater.Update(pendingDir, symlinks);
                }

                // Symlinks gathered during the directory passes are updated only after every
                // directory is done.
                foreach (UpdateNode symlink in symlinks)
                    fileUpdater.Update(symlink);
            }
            else
            {
                fileUpdater.Update(node);
            }

            mUpdateData.MessageManager.NotifyCalculationEnd();

            mLog.Debug("Download the pending files");
            // Downloads are held back until the whole tree has been calculated; symlinks are
            // recreated only after the downloads finish.
            fileUpdater.Downloader.DownloadPending();

            fileUpdater.RecreateSymlinksIfNeeded(symlinks);
        }

        void RemoveOldWkRevs()
        {
            mLog.Debug("Delete Old wkrevs");
            mUpdateData.WkTree.DeleteOldWkrevs();
        }

        void CheckDuplicatedItems()
        {
            mLog.Debug("Check duplicate item entries");
            mUpdateData.WkTree.CheckDuplicateItems();
        }

        /// <summary>
        /// Captures the call context set up with the default user so the exception path can restore
        /// it.
        /// </summary>
        CmCallContext SetClientContext()
        {
            CmConnection.Get().InitCallContextWithDefaultUser();
            CmCallContext registeredCtx = CmCallContext.Current.Get();
            return registeredCtx;
        }

        IList ProcessUpdateException(string path, CmCallContext ctx, Exception ex)
        {
            mLog.ErrorFormat("Exception: {0}{1}{2}",
                ex.Message, Environment.NewLine, ex.StackTrace);

            if (ex.InnerException != null)
            {
                mLog.ErrorFormat("Inner Exception: {0}{1}{2}",
                    ex.InnerException.Message, Environment.NewLine,
                    ex.InnerException.StackTrace);
            }

            // The saved context is put back only when none is current, so an existing context is
            // left alone.
            if (CmCallContext.Current.Get() == null)
                CmCallContext.Current.Set(ctx);

            mUpdateData.MessageManager.NotifyRawException(ex, path);

            mUpdateData.Report.AddErrorLine(
                BuildUpdateReport.ExceptionError(ex, path, IsFileError(path)));

            // Returns a copy of the error lines, including the one just added.
            return mUpdateData.Report.GetErrorReport();
        }

        /// <summary>
        /// The workspace root always counts as a directory. Otherwise the workspace tree's revision
        /// type decides, then the file system. A path found in neither is treated as a file.
        /// </summary>
        bool IsFileError(string path)
        {
            if (mUpdateData.WkInfo != null
                && PathHelper.IsSamePath(mUpdateData.WkInfo.ClientPath, path))
            {
                return false;
            }

            if (mUpdateData.WkTree != null)
            {
                WorkspaceTreeNode node = mUpdateData.WkTree.GetNodeForPath(path);

                if (node != null && node.RevInfo != null)
                    return node.RevInfo.Type != EnumRevisionType.enDirectory;
            }

            FsNode fsNode = new FsReader().GetFsNodeFromPath(path);

            if (!fsNode.IsMissing)
                return !fsNode.IsDir;

            return true;
        }

        static List<string> GetUpdatedItems(
            TriggerManager.IUpdatedItems updatedItems)
        {
            return updatedItems.GetUpdatedItemsReport();
        }

        /// <summary>
        /// Locks the workspace for an update operation; FinishUpdateOperation unlocks it.
        /// </summary>
        void InitializeUpdateOperation()
        {
            TransactionManager.Get().LockWorkspace(
                mUpdateData.WkInfo, LockingOperationType.Update);
        }

        /// <summary>
        /// With a null workspace only the timer is updated. Otherwise it notifies completion, saves
        /// the tree and unlocks. Buffered output is flushed only when the report has no errors.
        /// </summary>
        void FinishUpdateOperation(WorkspaceInfo wkInfo)
        {
            int finishingUpdateProcessTicks = StatTimer.GetTime();

            try
            {
                if (wkInfo == null)
                    return;

                mUpdateData.MessageManager.NotifyUpdateFinished();

                mUpdateData.TreeHandler.SaveTree(wkInfo);

                TransactionManager.Get().UnlockWorkspace(
                    wkInfo);

                if (mUpdateData.Report.ContainsErrors())
                    return;

                mUpdateData.MessageManager.FlushOutput();
            }
            finally
            {
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerUpdateProcess,
                    finishingUpdateProcessTicks);
            }
        }


        int LogMetadataDownloadTime(int startTicks)
        {
            int getMetadataTime = Environment.TickCount - startTicks;

            mLog.DebugFormat("Time downloading metadata {0} ms", getMetadataTime);

            return getMetadataTime;
        }

        void LogLocalProcessingTime(int ticksToDownloadMetadata, int startTicks)
        {
            int timeProcessingLocally = Environment.TickCount - startTicks;

            mLog.DebugFormat(
                "Time after all metadata processed {0} ms. Time processing locally {1} ms",
                timeProcessingLocally, timeProcessingLocally - ticksToDownloadMetadata);
        }

        /// <summary>
        /// Returns null, meaning no filter, when the flags ask to update cloaked items; otherwise
        /// builds the workspace's cloaked-file filter.
        /// </summary>
        static ICloakedFilter BuildCloakedFilter(WorkspaceInfo wkInfo,
            UpdateFlags flags)
        {
            if (CheckUpdateFlags.NeedUpdateCloaked(flags))
                return null;

            return WkCloakedFilesFilter.CreateForWorkspace(GlobalConfig.Instance,
                wkInfo, true);
        }

        /// <summary>
        /// Repository info comes from the mount's RepSpec; the merge starts with no previously
        /// solved conflicts.
        /// </summary>
        static MergeSource BuildMergeSource(Codice.CM.Common.Mount.MountPoint mount,
            long srcCsetId, long dstCsetId)
        {
            MergeSource source = new MergeSource();
            source.dstCsetId = dstCsetId;
            source.srcCsetId = srcCsetId;
            source.repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(mount.RepSpec);

            source.PreviousSolvedConflicts = null;

            return source;
        }

        readonly string mFormatString;
        UpdateCommonData mUpdateData;
        UpdateReport mReport;
        XmlOutputConfig mXmlOutputConfig;

        IList mAllowedDirs;
        IList mAllowedFiles;

        IRunMergeDuringUpdate mMergeController;

        static readonly ILog mLog = LogManager.GetLogger("Update");
    }

    /// <summary>
    /// All access goes through one lock, and readers get copies, so lines can be added from several
    /// threads. StartReport clears only the error lines, not the updated items.
    /// </summary>
    public class UpdateReport :
        TriggerManager.IUpdatedItems
    {
        public void StartReport()
        {
            lock (mSyncLock)
            {
                mErrorReportList.Clear();
            }
        }

        public void AddErrorLine(ReportLine line)
        {
            lock (mSyncLock)
            {
                mErrorReportList.Add(line);
            }
        }

        public void AddUpdatedItemLine(string line)
        {
            lock (mSyncLock)
            {
                mUpdatedItemsReportList.Add(line);
            }
        }

        public bool ContainsErrors()
        {
            lock (mSyncLock)
            {
                return mErrorReportList.Count > 0;
            }
        }

        public List<ReportLine> GetErrorReport()
        {
            lock (mSyncLock)
            {
                return new List<ReportLine>(mErrorReportList);
            }
        }

        /// <summary>
        /// This is an explicit interface member, reachable only through
        /// TriggerManager.IUpdatedItems; that is why GetUpdatedItems takes the interface type.
        /// </summary>
        List<string> TriggerManager.IUpdatedItems.GetUpdatedItemsReport()
        {
            lock (mSyncLock)
            {
                return new List<string>(mUpdatedItemsReportList);
            }
        }

        List<ReportLine> mErrorReportList = new List<ReportLine>();
        List<string> mUpdatedItemsReportList = new List<string>();
        object mSyncLock = new object();
    }
}
