/*
 * Updates one workspace directory against a target tree, and decides around an update whether the
 * workspace is already at its target. UpdatePreconditionsChecker compares the loaded changeset and
 * repository with the selector's target, and reports an up-to-date message through the notifier.
 * DirectoryUpdater takes a DirectoryDiskContent snapshot of the directory and creates the
 * directory if it is absent. For each child it asks DirectoryEntriesReconciler to match a
 * workspace tree node by item, by move or by path, freeing clashing disk entries. Files go
 * straight to the FileUpdater, symlinks are collected for later, and subdirectories are queued in
 * the shared UpdateCommonData.
 */
namespace Codice.Client.BaseCommands.Update
{
    using System;

    using Codice.CM.Common;
    using Codice.CM.Common.Mount;
    using Codice.CM.Common.Selectors;

    using Codice.Client.Common;
    using Codice.Client.Commands;
    using Codice.LogWrapper;

    /// <summary>
    /// Stateless helpers that read the workspace and target configuration through the shared
    /// CmConnection. They decide whether a changed-file check is needed and whether to report that
    /// the workspace is already up to date.
    /// </summary>
    internal static class UpdatePreconditionsChecker
    {
        /// <summary>
        /// A path counts as partial whenever it differs from the workspace root, as judged by
        /// PathHelper.IsSamePath, so passing the root itself gives false.
        /// </summary>
        internal static bool IsPartialUpdate(
            WorkspaceInfo wkInfo,
            string path)
        {
            return !PathHelper.IsSamePath(path, wkInfo.ClientPath);
        }

        /// <summary>
        /// Returns the loaded changeset and the repository of the workspace root. Any exception is
        /// logged and turned into null, so callers must treat null as "cannot check" rather than as
        /// an error.
        /// </summary>
        internal static SnapshotInfo GetWorkspaceConfiguration(
            WorkspaceInfo wkInfo)
        {
            try
            {
                IWorkspaceTreeHandler handler =
                    CmConnection.Get().GetWorkspaceTreeHandler();

                return new SnapshotInfo
                {
                    ChangesetId = handler.GetLoadedChangeset(wkInfo),
                    RepInfo = handler.GetRepositoryFromPath(wkInfo, wkInfo.ClientPath)
                };
            }
            catch (Exception ex)
            {
                // The info line tells the user that the up-to-date check was skipped, while the
                // debug line keeps the message and stack trace for diagnosis.
                mLog.InfoFormat(
                    "Update: Cannot check if the workspace is up to date.");
                mLog.DebugFormat(
                    "Update - Error getting the workspace configuration: {0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// With a null selector, the target changeset and repository are read for the workspace
        /// itself; otherwise they are resolved from the given selector. Exceptions give null, as in
        /// GetWorkspaceConfiguration.
        /// </summary>
        internal static SnapshotInfo GetTargetConfiguration(
            WorkspaceInfo wkInfo,
            WorkspaceSelector selector)
        {
            try
            {
                SnapshotInfo result = new SnapshotInfo();

                ISelectorHandler handler =
                    CmConnection.Get().GetSelectorHandler();

                if (selector == null)
                {
                    result.ChangesetId =
                        handler.GetTargetChangeset(wkInfo);
                    result.RepInfo =
                        handler.GetTargetRepInfo(wkInfo);

                    return result;
                }

                result.ChangesetId =
                    handler.GetTargetChangeset(selector);
                result.RepInfo =
                    handler.GetTargetRepInfo(selector);

                return result;
            }
            catch (Exception ex)
            {
                mLog.InfoFormat(
                    "Update: Cannot check if the workspace is up to date.");
                mLog.DebugFormat(
                    "Update - Error getting the selector configuration: {0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Prints the up-to-date message for a partial update only when three tests pass: the
        /// path's mount is the root mount, its repository equals the selector's target repository,
        /// and the loaded changeset equals the target changeset. Any failed test returns silently.
        /// Example: loaded 12 and target 12 on the same repository prints the message; target 13
        /// does not.
        /// </summary>
        internal static void CheckIsUpToDateForChangedPartial(
            WorkspaceInfo wkInfo,
            string path,
            WorkspaceSelector selector,
            UpdateFlags flags,
            ICmdNotifier notifier)
        {
            // Tested first, so no server calls are made when there is no notifier or the Silent
            // flag is set.
            if (!IsUpToDateMessageNeeded(flags, notifier))
                return;

            IWorkspaceTreeHandler handler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            MountPointWithPath mount =
                handler.GetMountPointFromPath(wkInfo, path);

            // A path under a non-root mount cannot be compared with the workspace selector, so
            // nothing is printed.
            if (!mount.IsRoot)
                return;

            ISelectorHandler selectorHandler = CmConnection.Get().GetSelectorHandler();

            RepositorySpec targetRepSpec = selectorHandler.GetTargetRepSpec(selector);

            if (!targetRepSpec.Equals(mount.RepSpec))
                return;

            long wkLoadedCsetId = handler.GetLoadedChangeset(wkInfo);

            long targetCsetId =
                selectorHandler.GetTargetChangeset(
                    selector);

            if (wkLoadedCsetId != targetCsetId)
                return;

            PrintWorkspaceUpToDate(
                wkInfo, mount.RepSpec, wkLoadedCsetId, notifier);
        }

        /// <summary>
        /// Full-update variant. The caller passes both repository specs, so only the two changeset
        /// ids are fetched, and only after the repositories are found equal.
        /// </summary>
        internal static void CheckIsUpToDateForChangedFull(
            WorkspaceInfo wkInfo,
            RepositorySpec wkRepSpec,
            RepositorySpec targetRepSpec,
            WorkspaceSelector selector,
            UpdateFlags flags,
            ICmdNotifier notifier)
        {
            if (!IsUpToDateMessageNeeded(flags, notifier))
                return;

            if (!targetRepSpec.Equals(wkRepSpec))
                return;

            long wkLoadedCsetId = CmConnection.Get().GetWorkspaceTreeHandler().
                GetLoadedChangeset(wkInfo);

            long targetCsetId =
                CmConnection.Get().GetSelectorHandler().GetTargetChangeset(
                    selector);

            if (wkLoadedCsetId != targetCsetId)
                return;

            PrintWorkspaceUpToDate(
                wkInfo, wkRepSpec, wkLoadedCsetId, notifier);
        }

        internal static void CheckIsUpToDate(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            RepositorySpec targetRepSpec,
            long loadedCsetId,
            long targetCsetId,
            bool bIsPartial,
            UpdateFlags flags,
            ICmdNotifier notifier)
        {
            // In case of partial updates we check then the selector
            // against the whole workspace, but:
            // - If the mount is not the root, we just ignore the selector completely.
            // - If the mount is the root, we can tell if the selector is up to date.
            if (bIsPartial)
            {
                if (!mount.IsRoot)
                    return;

                if (loadedCsetId != targetCsetId ||
                    !targetRepSpec.Equals(mount.RepSpec))
                {
                    // The throw comes before the notifier and Silent tests, so a mismatch aborts
                    // the partial update even in silent mode or without a notifier.
                    throw new CmException("CANNOT_UPDATE_WORKSPACE_OUT_OF_DATE");
                }

                if (!IsUpToDateMessageNeeded(flags, notifier))
                    return;

                PrintWorkspaceUpToDate(
                    wkInfo, mount.RepSpec, loadedCsetId, notifier);

                return;
            }

            // In a full update, unequal changesets just mean there is work to do, so it returns
            // without error, unlike the partial branch.
            if (loadedCsetId != targetCsetId)
                return;

            if (!IsUpToDateMessageNeeded(flags, notifier))
                return;

            if (!targetRepSpec.Equals(mount.RepSpec))
                return;

            PrintWorkspaceUpToDate(
                wkInfo, mount.RepSpec, loadedCsetId, notifier);
        }

        static void PrintWorkspaceUpToDate(
            WorkspaceInfo wkInfo,
            RepositorySpec wkRepSpec,
            long wkLoadedCsetId,
            ICmdNotifier notifier)
        {
            // Nothing is printed when the loaded changeset id is -1.
            if (wkLoadedCsetId == -1)
                return;

            // The changeset is shown as id@repository, for example 12 followed by "@" and the
            // repository's display string. The localized format receives the workspace root path
            // and this text.
            string sCsetDescription = string.Concat(
                wkLoadedCsetId,
                "@",
                wkRepSpec.ToDisplayString());

            string sMessage = string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.UpdateWkIsUpToDate),
                wkInfo.ClientPath, sCsetDescription);

            // The same text is passed both as the message and, tagged "STAGE", in the argument
            // array.
            notifier.NotifyRawMessage(sMessage, new object[] { "STAGE", sMessage });
        }

        /// <summary>
        /// True only when a notifier exists and the Silent flag is not set; both up-to-date checks
        /// depend on this.
        /// </summary>
        static bool IsUpToDateMessageNeeded(
            UpdateFlags flags,
            ICmdNotifier notifier)
        {
            if (notifier == null)
                return false;

            // It controls whether the client is in silent mode
            if (IsSilentSet(flags))
                return false;

            return true;
        }

        internal static bool IsCheckChangedNeeded(
            RepositorySpec wkRepSpec,
            RepositorySpec targetRepSpec,
            UpdateFlags flags)
        {
            // If user is using the Forced or Override options
            // we do not need to check the changes as all the workspace
            // will be updated.
            if (IsForcedSet(flags) || IsOverrideSet(flags))
                return false;

            // If the user explicitly asks to skip this, then skip this
            if (IsAvoidCheckChangedSet(flags))
                return false;

            // If the target is different than the RepSpec of the workspace
            // we do not need to check the changes.
            if (wkRepSpec == null ||
                !wkRepSpec.Equals(targetRepSpec))
                return false;

            // Reached only with none of Forced, Override or AvoidCheckChanged set and with a
            // non-null workspace spec equal to the target spec.
            return true;
        }

        /// <summary>
        /// Runs a recursive workspace status on path and reports whether anything was found.
        /// Content changes (FindChanged) are searched only when checkChanged is true. The fixed
        /// options cover checkouts, additions, deletions, moves, copies, replacements and lone
        /// moved sources.
        /// </summary>
        internal static bool HasChanges(
            WorkspaceInfo wkInfo,
            string path,
            bool checkChanged,
            ICmdNotifier notifier)
        {
            WorkspaceStatusOptions options =
                WorkspaceStatusOptions.FindCheckouts |
                WorkspaceStatusOptions.FindAdded |
                WorkspaceStatusOptions.FindDeleted |
                WorkspaceStatusOptions.FindMoved |
                WorkspaceStatusOptions.FindCopied |
                WorkspaceStatusOptions.FindReplaced |
                WorkspaceStatusOptions.FindMovedSrcAlone;

            if (checkChanged)
                options = options | WorkspaceStatusOptions.FindChanged;

            WorkspaceStatusCmdImpl cmd = new WorkspaceStatusCmdImpl(
                notifier);

            WorkspaceStatusResult result = cmd.GetChanges(
                wkInfo,
                path,
                options,
                new MovedMatchingOptions(),
                SearchChanges.RecursionDepth.Infinity);

            // A null result or a null change list counts as no changes.
            return result != null &&
                   result.Changes != null &&
                   result.Changes.Count > 0;
        }

        static bool IsSilentSet(UpdateFlags flags)
        {
            return IsFlagSet(flags, UpdateFlags.Silent);
        }

        static bool IsOverrideSet(UpdateFlags flags)
        {
            return IsFlagSet(flags, UpdateFlags.Override);
        }

        static bool IsForcedSet(UpdateFlags flags)
        {
            return IsFlagSet(flags, UpdateFlags.Forced);
        }

        static bool IsAvoidCheckChangedSet(UpdateFlags flags)
        {
            return IsFlagSet(flags, UpdateFlags.AvoidCheckChanged);
        }

        /// <summary>
        /// Requires every bit of flagTocheck to be set. For example, flags Forced|Silent checked
        /// against Silent gives true, but checked against Override gives false.
        /// </summary>
        static bool IsFlagSet(UpdateFlags flags, UpdateFlags flagTocheck)
        {
            return (flags & flagTocheck) == flagTocheck;
        }

        /// <summary>
        /// Shared "Update" logger for this class; the other classes here use the same logger name.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Update");
    }
}

namespace Codice.Client.BaseCommands.Update
{
    using System;
    using System.Collections.Generic;

    using Codice.CM.Common;
    using Codice.CM.Common.Tree;

    using Codice.Client.Common;

    /// <summary>
    /// Type-compatibility rules used when matching a target revision with a workspace revision, or
    /// with the node found on disk.
    /// </summary>
    public static class AreCompatibleTypes
    {
        public static bool Revisions(RevisionInfo rev1, RevisionInfo rev2, bool bAreSymlinkHandledAsFiles)
        {
            // Two nulls are compatible; one null with one non-null is not.
            if (rev1 == null ||
                rev2 == null)
                return (rev1 == null && rev2 == null);

            if (rev1.Type == rev2.Type)
                return true;

            // Any type change into or out of a directory is incompatible.
            if (rev1.Type == EnumRevisionType.enDirectory ||
                rev2.Type == EnumRevisionType.enDirectory)
            {
                return false;
            }
            // When the symlinks are handled as files.
            if (rev1.Type == EnumRevisionType.enSymLink ||
                rev2.Type == EnumRevisionType.enSymLink)
            {
                // A symlink against a non-directory type is compatible only when symlinks are
                // handled as files; a symlink against a directory already returned false above.
                return bAreSymlinkHandledAsFiles;
            }

            // Any remaining pair of different types, neither a directory nor a symlink, is
            // compatible.
            return true;
        }

        /// <summary>
        /// Checks whether the node currently on disk can hold the given revision.
        /// </summary>
        public static bool RevisionAndFsNode(
            RevisionInfo rev,
            FsNode fsNode,
            bool bAreSymlinkHandledAsFiles)
        {
            // A missing disk node never conflicts, whatever the revision type.
            if (fsNode.IsMissing)
                return true;

            // A null revision is treated like a directory, so the disk node must be a real
            // directory and not a symlink.
            if (rev == null ||
                rev.Type == EnumRevisionType.enDirectory)
                return fsNode.IsDir && !fsNode.IsSymlink;

            // With native symlink support, a symlink revision needs a symlink on disk.
            if ((rev.Type == EnumRevisionType.enSymLink) && !bAreSymlinkHandledAsFiles)
                return fsNode.IsSymlink;

            // Files, and symlinks handled as files, need a disk node that is neither a directory
            // nor a symlink.
            return !fsNode.IsDir && !fsNode.IsSymlink;
        }
    }
}

namespace Codice.Client.BaseCommands.Update
{
    using System.Collections.Generic;
    using System.IO;

    using Codice.Client.Common;

    /// <summary>
    /// Cached listing of one directory's children keyed by name, read through
    /// FsReader.GetNodesHashed. The code treats a null map as the directory being absent from disk.
    /// </summary>
    internal class DirectoryDiskContent
    {
        internal bool IsDirectoryOnDisk()
        {
            return mChildrenFsNodes != null;
        }

        /// <summary>
        /// Never returns null: an absent directory or an unknown name yields FsNode.Missing, so
        /// callers test IsMissing instead.
        /// </summary>
        internal FsNode FindChild(string childName)
        {
            if (mChildrenFsNodes == null)
                return FsNode.Missing;

            FsNode result;
            if (mChildrenFsNodes.TryGetValue(childName, out result))
                return result;

            return FsNode.Missing;
        }

        internal bool ContainsChild(string childName)
        {
            return mChildrenFsNodes != null &&
                   mChildrenFsNodes.ContainsKey(childName);
        }

        /// <summary>
        /// Must follow any move, rename or mark on disk, so that later FindChild and ContainsChild
        /// calls see the new state. The reconciler and DirectoryUpdater call it after each
        /// successful disk change.
        /// </summary>
        internal void ReloadDirectoryContent()
        {
            mChildrenFsNodes = LoadDirectoryContent(mDirPath, mFsReader);
        }

        /// <summary>
        /// The constructor is private, so instances come only from Build, which loads the listing
        /// at once; an instance is therefore never left unread.
        /// </summary>
        DirectoryDiskContent(string dirPath, FsReader fsReader)
        {
            mDirPath = dirPath;
            mFsReader = fsReader;
        }

        internal static DirectoryDiskContent Build(
            string dirPath, FsReader fsReader)
        {
            DirectoryDiskContent result = new DirectoryDiskContent(
                dirPath, fsReader);

            result.mChildrenFsNodes = LoadDirectoryContent(dirPath, fsReader);

            return result;
        }

        static Dictionary<string,FsNode> LoadDirectoryContent(
            string dirPath, FsReader fsReader)
        {
            // The time spent reading the directory is added to the timerGetFsNodes statistic.
            int loadTime = StatTimer.GetTime();

            var childrenFsNodes = fsReader.GetNodesHashed(dirPath);

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerGetFsNodes, loadTime);

            return childrenFsNodes;
        }

        readonly string mDirPath;
        readonly FsReader mFsReader;

        Dictionary<string, FsNode> mChildrenFsNodes;
    }
}

namespace Codice.Client.BaseCommands.Update
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using Codice.CM.Common;
    using Codice.CM.Common.Mount;
    using Codice.CM.Common.Tree;
    using Codice.Client.Common;
    using Codice.Client.Commands.WkTree;
    using Codice.LogWrapper;

    /// <summary>
    /// Matches a target child with an existing workspace tree node before the child is updated. It
    /// moves or frees disk entries as needed so that the target name becomes usable.
    /// </summary>
    internal static class DirectoryEntriesReconciler
    {
        /// <summary>
        /// Tries three strategies in order: the same item in this directory's cache, then the same
        /// item moved from elsewhere in the mount, then whatever node already holds child.Name. A
        /// null result gives the caller no workspace node for the child.
        /// </summary>
        internal static WorkspaceTreeNode TryReconcileEntry(
            UpdateNode parentNode,
            MountPoint childMount,
            TreeNode child,
            DirectoryDiskContent diskContent,
            WorkspaceTreeChildCache workspaceChildCache,
            UpdateCommonData updateData)
        {
            WorkspaceTreeNode wkNode;

            if (TryReconcileChildByItem(
                    parentNode, child, diskContent,
                    workspaceChildCache,
                    updateData, out wkNode))
            {
                return wkNode;
            }

            if (TryReconcileMove(
                    parentNode, childMount,
                    child, diskContent, updateData, out wkNode))
            {
                return wkNode;
            }

            return TryReconcilePath(
                parentNode, child, diskContent, updateData);
        }

        /// <summary>
        /// Matches the child through the per-directory cache and, if the names differ, renames the
        /// item in place on disk and in the tree.
        /// </summary>
        static bool TryReconcileChildByItem(
            UpdateNode parentNode,
            TreeNode child,
            DirectoryDiskContent diskContent,
            WorkspaceTreeChildCache workspaceChildCache,
            UpdateCommonData updateData,
            out WorkspaceTreeNode wkNode)
        {
            int reconcileTimer = StatTimer.GetTime();

            try
            {
                wkNode = workspaceChildCache.GetWorkspaceTreeNode(child);

                // No node for this item in this directory.
                if (wkNode == null)
                    return false;

                // This case is handled in TryReconcileMove
                if (wkNode.bVisited)
                {
                    wkNode = null;
                    return false;
                }

                if (child.Name == wkNode.Name)
                {
                    wkNode.bVisited = true;
                    return true;
                }

                // CASE-INSENSITIVE: rename the workspace tree node
                // CASE-SENSITIVE DISK: rename from <wk-item-name> to <child.Name>
                if (PathHelper.IsCaseInsensitiveFsSameName(
                        wkNode.Name, child.Name))
                {
                    FixCaseInsensitiveName(
                        parentNode, child, wkNode, diskContent, updateData);

                    wkNode.bVisited = true;
                    return true;
                }

                // The names differ in more than case. The target name is freed first, then the
                // item is renamed on disk and in the workspace tree. A failure at either step
                // leaves wkNode null, so TryReconcileEntry falls through to the next strategy.
                string childPath = Path.Combine(parentNode.Path, child.Name);

                if (!TryFreePath(
                        parentNode, child, childPath, diskContent, updateData))
                {
                    wkNode = null;
                    return false;
                }

                string oldPath = Path.Combine(parentNode.Path, wkNode.Name);

                if (!TryMoveOnDisk(oldPath, childPath, diskContent))
                {
                    wkNode = null;
                    return false;
                }

                // The move is notified only after both the path freeing and the disk move have
                // succeeded.
                updateData.MessageManager.NotifyMovedItem(
                    oldPath, childPath, wkNode.RevInfo);

                updateData.WkTree.UpdateNodeName(
                    wkNode, child.Name, parentNode.Path);

                wkNode.bVisited = true;

                return true;
            }
            finally
            {
                // Timed in a finally block, so failed and early-returning attempts are counted as
                // well.
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerRenames, reconcileTimer);
            }
        }

        /// <summary>
        /// Looks up, anywhere in the tree, the workspace node holding the same item id in this
        /// mount, and moves it into this directory under the child's name.
        /// </summary>
        static bool TryReconcileMove(
            UpdateNode parentNode,
            MountPoint childMount,
            TreeNode child,
            DirectoryDiskContent diskContent,
            UpdateCommonData updateData,
            out WorkspaceTreeNode wkNode)
        {
            int reconcileTimer = StatTimer.GetTime();

            try
            {
                wkNode = GetWkMovedNode(childMount, child, updateData);

                if (wkNode == null)
                    return false;

                if (wkNode.Parent == parentNode.WkNode)
                {
                    // This is a revertion for a removed item in this directory.
                    // As the node exists in the same directory we will
                    // find it in TryReconcilePath
                    wkNode = null;
                    return false;
                }

                // Do not try to move an item that was already updated in this
                // update execution
                if (wkNode.bVisited)
                {
                    wkNode = null;
                    return false;
                }

                string childPath = Path.Combine(
                    parentNode.Path, child.Name);

                if (!TryFreePath(
                        parentNode, child, childPath, diskContent, updateData))
                {
                    wkNode = null;
                    return false;
                }

                // The old path is resolved from the node's full path, because the node may sit in
                // another directory.
                string oldPath = WorkspaceTreeNodePathResolver.GetNodeFullPath(wkNode);

                if (!TryMoveOnDisk(oldPath, childPath, diskContent))
                {
                    wkNode = null;
                    return false;
                }

                updateData.MessageManager.NotifyMovedItem(
                    oldPath, childPath, wkNode.RevInfo);

                // Updates the tree node by path rather than by name, since the parent directory
                // may change.
                updateData.WkTree.UpdateNodePath(
                    wkNode, childPath, oldPath);

                return true;
            }
            finally
            {
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerMoves, reconcileTimer);
            }
        }

        /// <summary>
        /// Last fallback: takes the node currently at child.Name under the parent workspace node,
        /// whatever item it holds.
        /// </summary>
        static WorkspaceTreeNode TryReconcilePath(
            UpdateNode parentNode,
            TreeNode child,
            DirectoryDiskContent diskContent,
            UpdateCommonData updateData)
        {
            WorkspaceTreeNode wkNode;

            wkNode = updateData.WkTree.GetNodeForPath(
                parentNode.WkNode, child.Name);

            if (wkNode == null)
                return wkNode;

            // A node already claimed during this update is not reused.
            if (wkNode.bVisited)
                return null;

            // When symlinks are handled as directories instead of files,
            // the types are always compatible.
            if (!AreCompatibleTypes.Revisions(child.RevInfo, wkNode.RevInfo,
                    !SymlinkSupport.IsUnixOrEnabled()))
            {
                // For incompatible types, such as a file replaced by a directory, the occupant is
                // pushed out of the way and null is returned, so the child is built without a
                // workspace node. The result of TryFreePath is not used here.
                TryFreePath(
                    parentNode, child,
                    Path.Combine(parentNode.Path, child.Name),
                    diskContent, updateData);

                return null;
            }

            // Marked before any rename so that no later child in this run can claim the same node.
            wkNode.bVisited = true;

            if (child.Name.Equals(wkNode.Name))
                return wkNode;

            // When the names differ, the tree node takes child.Name and the disk entry is renamed
            // to match, where possible.
            FixCaseInsensitiveName(
                parentNode, child, wkNode, diskContent, updateData);

            return wkNode;
        }

        /// <summary>
        /// Renames the tree node to child.Name, then makes a best-effort rename of the disk entry.
        /// Example: tree and disk both hold "Test.cs" and the target is "test.cs", so the disk
        /// entry is moved from Test.cs to test.cs.
        /// </summary>
        static void FixCaseInsensitiveName(
            UpdateNode parentNode,
            TreeNode child,
            WorkspaceTreeNode wkNode,
            DirectoryDiskContent diskContent,
            UpdateCommonData updateData)
        {
            updateData.WkTree.UpdateNodeName(wkNode, child.Name, parentNode.Path);

            FsNode diskNode = diskContent.FindChild(child.Name);

            // Rename child from "Test.cs" to "test.cs" if:
            //      1. diskNode has been created previously
            //      2. the user has changed the case-sensitive characters on disk
            if (diskNode.IsMissing || child.Name == diskNode.Name)
                return;

            // If "reconcile path" encounters a filesystem node with the same name as 
            // the tree node but a different case, we should still try to rename it.
            string newPath = Path.Combine(parentNode.Path, child.Name);
            // wkNode.Name was updated above, so the old path takes the name found on disk.
            string oldPath = Path.Combine(parentNode.Path, diskNode.Name);

            try
            {
                BaseServices.MoveOnDisk(oldPath, newPath);

                updateData.MessageManager.NotifyMovedItem(
                    oldPath, newPath, wkNode.RevInfo);
            }
            catch (Exception ex)
            {
                // Catch the exception but do not report an error
                // as this is just a "best effort"
                mLog.InfoFormat(
                    "Case-sensitive rename from {0} to {1} cannot be appplied. Error: {2}",
                    oldPath, newPath, ex.Message);
            }
        }

        /// <summary>
        /// A failed move is logged and returns false without touching the snapshot. On success the
        /// snapshot is reloaded, so the old name disappears and the new one shows.
        /// </summary>
        static bool TryMoveOnDisk(
            string oldPath,
            string newPath,
            DirectoryDiskContent diskContent)
        {
            try
            {
                BaseServices.MoveOnDisk(oldPath, newPath);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Item {0} cannot be moved to its new path {1}. Error: {2}",
                    oldPath, newPath, ex.Message);
                return false;
            }

            diskContent.ReloadDirectoryContent();
            return true;
        }

        /// <summary>
        /// Makes childPath available for the child and returns false only when a disk operation
        /// throws. If no tree node holds the name, any disk entry there is private and is moved
        /// aside with MarkAsPrivate. If a tree node holds it, that node is renamed to an
        /// ".unloaded." name and flagged removed, and its disk entry is moved aside with
        /// MarkAsDeleted when present.
        /// </summary>
        static bool TryFreePath(
            UpdateNode parentNode,
            TreeNode child,
            string childPath,
            DirectoryDiskContent diskContent,
            UpdateCommonData updateData)
        {
            // Without a parent workspace node there can be no tree occupant, so the private branch
            // is taken.
            WorkspaceTreeNode wkChild = parentNode.WkNode == null ?
                null :
                updateData.WkTree.GetNodeForPath(parentNode.WkNode, child.Name);

            if (wkChild == null)
            {
                // *** CONTROLLED CASE ***
                // it is a private subdirectory/file
                if (!diskContent.ContainsChild(child.Name))
                    return true;

                try
                {
                    BaseServices.MarkAsPrivate(childPath);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Private path {0} cannot be set as private. Error: {1}",
                        childPath, ex.Message);
                    return false;
                }

                diskContent.ReloadDirectoryContent();
                return true;
            }

            // *** UNLOADED CASE ***
            string newUnloadedName = wkChild.Name + ".unloaded." + "0";

            if (diskContent.ContainsChild(child.Name))
            {
                try
                {
                    newUnloadedName = Path.GetFileName(
                        BaseServices.MarkAsDeleted(childPath));
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Controlled path {0} cannot be set as unloaded to be reused. Error: {1}",
                        childPath, ex.Message);
                    return false;
                }

                diskContent.ReloadDirectoryContent();
            }

            // Records the original path together with the path under the unloaded name in the
            // shared update data.
            updateData.AddUnloaded(
                childPath, Path.Combine(parentNode.Path, newUnloadedName));

            updateData.WkTree.UpdateNodeName(
                wkChild, newUnloadedName, parentNode.Path);

            // The renamed node stays in the tree but is flagged as removed.
            wkChild.bMarkedAsRemoved = true;

            return true;
        }

        /// <summary>
        /// Unresolved xlinks are never matched as moves. Otherwise the node with the child's item
        /// id in the given mount is looked up anywhere in the workspace tree.
        /// </summary>
        static WorkspaceTreeNode GetWkMovedNode(
            MountPoint mountPoint,
            TreeNode child,
            UpdateCommonData updateData)
        {
            if (UnresolvedXlinkUpdater.IsUnresolvedXlink(child))
            {
                return null;
            }

            return updateData.WkTree.FindNodeForMountRepItem(
                mountPoint, child.RevInfo.ItemId);
        }

        static readonly ILog mLog = LogManager.GetLogger("Update");
    }
}
namespace Codice.Client.BaseCommands.Update
{
    using System;
    using System.Collections.Generic;

    using Codice.CM.Common;
    using Codice.CM.Common.Mount;
    using Codice.CM.Common.Matcher;
    using Codice.CM.Common.Tree;

    using Codice.Client.Common;
    using Codice.Client.Commands;
    using Codice.Client.Commands.WkTree;
    using Codice.Client.Common.Threading;
    using Codice.LogWrapper;

    /// <summary>
    /// Updates one directory per Update call and queues its subdirectories in UpdateCommonData
    /// instead of recursing. Files go to the shared FileUpdater, and symlinks are appended to the
    /// caller's list.
    /// </summary>
    internal class DirectoryUpdater
    {
        internal DirectoryUpdater(UpdateCommonData updateData, FileUpdater fileUpdater)
        {
            mUpdateData = updateData;
            mFileUpdater = fileUpdater;
            mUnresolvedXlinkUpdater = new UnresolvedXlinkUpdater(updateData);
            // Created once per updater and reused for every directory it processes.
            mFsReader = new FsReader();
            mPathValidator = new PathValidator();
        }

        /// <summary>
        /// Errors for this directory are notified and recorded in the report, not rethrown.
        /// </summary>
        public void Update(UpdateNode node, List<UpdateNode> updSymlinks)
        {
            int currentTime = StatTimer.GetTime();

            int currentFileUpdaterTimer = GetFileUpdaterTimer();

            try
            {
                DoUpdateDirectory(
                    node, mFsReader, mFileUpdater, mUnresolvedXlinkUpdater, mUpdateData, mPathValidator, updSymlinks);

                    // bVisited is set only after a successful update, and only when the node has a
                    // workspace node.
                    if (node.WkNode != null)
                        node.WkNode.bVisited = true;
            }
            catch (Exception ex)
            {
                mUpdateData.MessageManager.NotifyRawException(
                    ex, node.Path);

                mUpdateData.Report.AddErrorLine(
                    BuildUpdateReport.ExceptionError(ex, node.Path, false));
            }

            // The start time is shifted forward by the time spent in files, which keeps file work
            // out of timerUpdateDir. For example, a start of 100 with 30 spent in files passes
            // 130.
            int timeSpentInFiles = GetFileUpdaterTimer() - currentFileUpdaterTimer;

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerUpdateDir, currentTime + timeSpentInFiles);
        }

        static void DoUpdateDirectory(
            UpdateNode node,
            FsReader fsReader,
            FileUpdater fileUpdater,
            UnresolvedXlinkUpdater unresolvedXlinkUpdater,
            UpdateCommonData updateData,
            PathValidator pathValidator,
            List<UpdateNode> updSymlinks)
        {
            // The snapshot is taken first, so the xlink path and the normal path use the same
            // listing.
            DirectoryDiskContent diskContent = DirectoryDiskContent.Build(node.Path, fsReader);

            // An unresolved xlink only gets its xlink update and its directory on disk; its
            // children are not processed.
            if (UnresolvedXlinkUpdater.IsUnresolvedXlink(node.TreeNode))
            {
                unresolvedXlinkUpdater.UpdateUnresolvedXlink(node);
                UpdateDirectoryOnDisk(node, diskContent, updateData);
                return;
            }

            // RevInfo is asserted before the tree node is updated, which relies on it.
            CmAssert.CheckCmNull(
                node.TreeNode.RevInfo, "GET_REVINFO", node.Path);

            // The tree node is updated first, then the directory is ensured on disk, and only then
            // are the children processed, so they always find their parent directory present.
            UpdateDirectoryNode(node, updateData);
            UpdateDirectoryOnDisk(node, diskContent, updateData);
            ProcessDirectoryContent(node, diskContent, fileUpdater, updateData, pathValidator, updSymlinks);
        }

        /// <summary>
        /// Writes the tree node only when the update is forced or when UpdateNodesChecker finds the
        /// workspace and target nodes different. The root flag is true when this node is the
        /// update's root tree node.
        /// </summary>
        static void UpdateDirectoryNode(
            UpdateNode node,
            UpdateCommonData updateData)
        {
            bool bIsForceUpdate =
                (updateData.Flags & UpdateFlags.Forced) == UpdateFlags.Forced;

            bool bIsRootNode =
                updateData.UpdInfo == node.TreeNode;

            bool bIsDifferent = UpdateNodesChecker.AreDifferentNodes(
                node.WkNode, node.TreeNode, node.Mount, bIsRootNode);

            if (!bIsForceUpdate && !bIsDifferent)
                return;

            var wkTreeNode = updateData.WkTree.UpdateWorkspaceNode(
                node, null);

            // The UpdateNode takes the new tree node, so later steps for this directory use it.
            node.UpdateWorkspaceNode(wkTreeNode);
        }

        static void UpdateDirectoryOnDisk(
            UpdateNode node,
            DirectoryDiskContent diskContent,
            UpdateCommonData updateData)
        {
            int currentTime = StatTimer.GetTime();

            // When the directory is missing, its path is checked for trailing dots, then it is
            // created and reported as created ("C").
            if (!diskContent.IsDirectoryOnDisk())
            {
                FSUnsupportedFilter.CheckTrailingDots(node.Path);

                System.IO.Directory.CreateDirectory(node.Path);
                NotifyCreatedItem(node, updateData);
            }
            else
            {
                // An existing directory gets its path case corrected from the disk name to the
                // target name.
                BaseServices.CorrectPathCase(
                    node.Path, node.TreeNode.Name, node.FsNode.Name);
            }

            // File-system protection is applied whether the directory was just created or already
            // existed.
            ItemFsProtectionSetter.SetItemFSProtectionIfNeeded(
                node, updateData, true);

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerCheckDirectoryOnDisk, currentTime);
        }

        static void ProcessDirectoryContent(
            UpdateNode dirNode,
            DirectoryDiskContent diskContent,
            FileUpdater fileUpdater,
            UpdateCommonData updateData,
            PathValidator pathValidator,
            List<UpdateNode> updSymlinks)
        {
            // Without children nothing further is done, not even the unsupported-name filtering.
            if (dirNode.TreeNode.Children == null)
                return;

            // Children with names the file system cannot hold are removed before the loop.
            FSUnsupportedFilter.RemoveFSUnsupportedChildren(
                dirNode.TreeNode, dirNode.Path, updateData);

            // Computed once per directory. It gates only files: directories are still queued when
            // updating is not allowed.
            bool bIsUpdateAllowed = updateData.CanUpdateDirectory(dirNode.Path);

            // Holds this directory's workspace children so that TryReconcileChildByItem can find
            // them by item.
            WorkspaceTreeChildCache workspaceChildCache = new WorkspaceTreeChildCache(
                dirNode.WkNode, dirNode.Mount);

            foreach (TreeNode child in dirNode.TreeNode.Children)
            {
                bool bIsDirectory = child.IsDirectory();

                // Directories are validated as paths and files as names.
                bool bIsPathValid = bIsDirectory ?
                    pathValidator.IsValidPath(child.Name, 0) :
                    pathValidator.IsValidName(child.Name, 0);

                // An invalid child is reported as an error and skipped before any reconciliation
                // or disk change.
                if (!bIsPathValid)
                {
                    string resultPath = dirNode.Path + System.IO.Path.DirectorySeparatorChar + child.Name;
                    CmClientException exception = new CmClientException("ERROR_INVALID_PATH", resultPath);
                    updateData.MessageManager.NotifyRawException(exception, resultPath);
                    updateData.Report.AddErrorLine(
                        BuildUpdateReport.BadPathError(exception, resultPath, !bIsDirectory));
                    continue;
                }

                // An xlinked child gets its own mount; every other child shares the parent's
                // mount.
                MountPoint childMount = GetChildMountPoint(
                    dirNode, child, updateData);

                // First reconcile in order to update WK for the disk situation.
                WorkspaceTreeNode wkNode = DirectoryEntriesReconciler.TryReconcileEntry(
                    dirNode, childMount, child, diskContent,
                    workspaceChildCache, updateData);

                FsNode diskNode = diskContent.FindChild(child.Name);

                string childPath = System.IO.Path.Combine(dirNode.Path, child.Name);

                bool bIsDir = IsDirectory(child);

                // When disk holds the wrong kind of node, such as a directory where a file is
                // wanted, the disk entry is moved aside as private. On failure the child is
                // reported and skipped; on success it is treated as missing.
                if (!UpdateNodesChecker.IsValidFsNodeType(child.RevInfo, diskNode))
                {
                    if (!TryFreePrivatePath(childPath, diskContent))
                    {
                        UpdateNodesChecker.AddNotValidFsNodeTypeError(
                            childPath, bIsDir, updateData);
                        continue;
                    }

                    diskNode = FsNode.Missing;
                }

                // Keeps the tree name equal to the target name after reconciliation.
                if (wkNode != null && child.Name != wkNode.Name)
                {
                    updateData.WkTree.UpdateNodeName(wkNode, child.Name, dirNode.Path);
                }

                // Subdirectories are not updated here; they are queued as pending directories in
                // the shared update data.
                if (bIsDir)
                {
                    UpdateNode childNode = new UpdateNode(
                        wkNode, child, diskNode, childMount, childPath);

                    updateData.AddPendingDirectory(childNode);
                    continue;
                }

                if (!bIsUpdateAllowed ||
                    !updateData.CanUpdateFile(childPath))
                {
                    continue;
                }

                UpdateNode fileNode = new UpdateNode(
                    wkNode, child, diskNode, childMount, childPath);

                // Regular files are updated at once; symlinks are collected in updSymlinks for the
                // caller to handle later.
                if (child.RevInfo.Type != EnumRevisionType.enSymLink)
                {
                    // file can be updated inmediately
                    fileUpdater.Update(fileNode);
                    continue;
                }
                else
                    updSymlinks.Add(fileNode);
            }
        }

        /// <summary>
        /// Moves a disk entry aside as private and reloads the snapshot. Failures are logged and
        /// give false.
        /// </summary>
        static bool TryFreePrivatePath(
            string path, DirectoryDiskContent diskContent)
        {
            try
            {
                BaseServices.MarkAsPrivate(path);

                diskContent.ReloadDirectoryContent();

                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Private path {0} cannot be set as private. Error: {1}",
                    path, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// An xlink child gets a mount whose id is built from the xlink GUID and the parent mount
        /// id, with the xlink's repository spec.
        /// </summary>
        static MountPoint GetChildMountPoint(
            UpdateNode parentNode,
            TreeNode child,
            UpdateCommonData updateData)
        {
            if (!XlinkTreeNode.IsXlinkNode(child))
                return parentNode.Mount;

            Xlink xlink = XlinkTreeNode.GetXlink(child);

            return new MountPoint(
                MountPointId.BuildForXlink(
                    xlink.GUID, parentNode.Mount.Id),
                xlink.RepSpec);
        }

        /// <summary>
        /// A created directory is reported with code "C" both to the message manager and to the
        /// update report.
        /// </summary>
        static void NotifyCreatedItem(
            UpdateNode node,
            UpdateCommonData updateData)
        {
            updateData.MessageManager.NotifyUpdatedItem(
                "C",
                node.Mount.RepSpec,
                node.Path,
                node.TreeNode.RevInfo,
                true);

            updateData.MessageManager.ReportUpdatedItem(
                "C", node.Path, updateData.Report);
        }

        /// <summary>
        /// Reads the cumulative file-update timer; Update uses the difference between two readings.
        /// </summary>
        int GetFileUpdaterTimer()
        {
            return StatTimer.GetTimer(StatTimer.KnownTimers.timerUpdateFile);
        }

        /// <summary>
        /// Unresolved xlinks count as directories without their revision type being read, so they
        /// are queued as pending directories.
        /// </summary>
        static bool IsDirectory(TreeNode child)
        {
            if (UnresolvedXlinkUpdater.IsUnresolvedXlink(child))
                return true;

            return child.RevInfo.Type == EnumRevisionType.enDirectory;
        }

        readonly UpdateCommonData mUpdateData;
        readonly FsReader mFsReader;
        readonly FileUpdater mFileUpdater;
        readonly UnresolvedXlinkUpdater mUnresolvedXlinkUpdater;
        readonly PathValidator mPathValidator;

        static readonly ILog mLog = LogManager.GetLogger("Update");
    }
}
