/*
 * Computes a per-node status for a workspace by comparing the local configuration tree with the
 * head tree, the cache of pending changes and what is actually on disk, and writes the results
 * into the caller's statusCache. FillStatusCache builds a StatusHeadCache, then walks the local
 * tree breadth-first: it reads each controlled directory's disk listing, classifies the controlled
 * children, and strikes them from that listing. Whatever remains in the listing is treated as
 * private and checked against the ignore filter. Controlled files with revision info that are
 * neither added nor checked out are gathered per mount as lock candidates; after the walk,
 * LocksSearcher's answers add lock info and cannot-merge flags to the cache. Cancellation is
 * checked between stages and for each directory, and an early return leaves the cache partly
 * filled.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.GameUI;
using Codice.Client.Common.Locks;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.Utils;
using MountID = Codice.CM.Common.Mount.MountPointId;
using RevInfo = Codice.CM.Common.RevisionInfo;

namespace Codice.Client.GameUI.Status
{
    internal static class StatusCacheFiller
    {
        /// <summary>
        /// Entries are written with the indexer, so a node key already present in statusCache is
        /// overwritten when the walk classifies that node.
        /// </summary>
        internal static void FillStatusCache(
            WorkspaceInfo wkInfo,
            ConfigurationTreeNode headTree,
            ConfigurationTreeNode localTree,
            StatusChangedCache changedCache,
            FsReader fsReader,
            IIgnoredFilter ignoredFilter,
            bool bSkipPrivate,
            Dictionary<ConfigurationTreeNode, LocalConfigurationNodeStatus> statusCache,
            CancelToken cancelToken)
        {
            if (cancelToken.IsCancelled())
                return;

            StatusHeadCache headCache = new StatusHeadCache(headTree);
            // Expands the head tree for the workspace's own mount before the walk, so head
            // revisions and unresolved-xlink state for top-level items are ready; nested xlink
            // mounts are expanded later, as the walk reaches them.
            headCache.InitializeMountCache(localTree.Mount.Id);

            if (cancelToken.IsCancelled())
                return;

            Dictionary<MountPointWithPath, IList<ConfigurationTreeNode>> lockCandidates =
                new Dictionary<MountPointWithPath, IList<ConfigurationTreeNode>>();

            // The root mount is built from the head tree's repository spec; xlinked directories
            // derive their own mounts from it as the walk descends.
            WalkLocalTree(
                wkInfo,
                MountPointWithPath.BuildWorkspaceRootMountPoint(headTree.RepSpec),
                localTree,
                changedCache,
                headCache,
                fsReader,
                ignoredFilter,
                bSkipPrivate,
                lockCandidates,
                statusCache,
                cancelToken);

            if (cancelToken.IsCancelled())
                return;

            HashSet<ConfigurationTreeNode> cannotMergeItems =
                new HashSet<ConfigurationTreeNode>();

            // Must run after the walk, because lockCandidates is only filled there; the searcher
            // also fills cannotMergeItems, which the last step reads.
            Dictionary<ConfigurationTreeNode, LockInfo> serverLocks =
                LocksSearcher.GetLocksInfo(
                    wkInfo, lockCandidates, headCache, cannotMergeItems);

            FillLockedItems(serverLocks, statusCache);

            // Runs after the walk and after lock info is added; it only reads the OutOfDate and
            // Changed flags set during the walk.
            FillCannotMergeItems(cannotMergeItems, statusCache);
        }

        /// <summary>
        /// Breadth-first walk in two phases: first every controlled directory reachable from
        /// localTree, then, unless bSkipPrivate is set, every private directory found along the
        /// way. Private directories go to their own queue and are only processed after the
        /// controlled queue is empty.
        /// </summary>
        static void WalkLocalTree(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            ConfigurationTreeNode localTree,
            StatusChangedCache changedCache,
            StatusHeadCache headCache,
            FsReader fsReader,
            IIgnoredFilter ignoredFilter,
            bool bSkipPrivate,
            Dictionary<MountPointWithPath, IList<ConfigurationTreeNode>> lockCandidates,
            Dictionary<ConfigurationTreeNode, LocalConfigurationNodeStatus> statusCache,
            CancelToken cancelToken)
        {
            // With no controlled children nothing can be classified, and with no ignore filter
            // WalkPrivateChildren records nothing, so the disk is not read at all.
            if (!localTree.HasChildren && ignoredFilter == null)
                return;

            Queue<NodeWithPath> pendings = new Queue<NodeWithPath>();

            pendings.Enqueue(new NodeWithPath(
                mount,
                localTree,
                wkInfo.ClientPath));

            Queue<PathWithMount> pendingPrivatedDirs = new Queue<PathWithMount>();

            while (pendings.Count > 0)
            {
                NodeWithPath nodeWithPath = pendings.Dequeue();

                if (cancelToken.IsCancelled())
                    return;

                // A null listing becomes an empty dictionary built with PathHelper's comparer, so
                // controlled children are still visited and reported against an empty listing.
                Dictionary<string, FsNode> fsChildren = fsReader.GetNodesHashed(nodeWithPath.Path)
                    ?? new Dictionary<string, FsNode>(
                        PathHelper.GetPathComparer());

                // Removes every controlled name from fsChildren, so afterwards only this
                // directory's private entries remain; it also enqueues controlled subdirectories
                // onto pendings.
                WalkControlledChildren(
                    wkInfo,
                    nodeWithPath.Mount,
                    nodeWithPath.Path,
                    nodeWithPath.Node,
                    fsChildren,
                    changedCache,
                    headCache,
                    lockCandidates,
                    statusCache,
                    pendings);

                // Skipping here leaves pendingPrivatedDirs empty, and the second phase is skipped
                // below as well.
                if (bSkipPrivate)
                    continue;

                // The plain MountPoint of the controlled directory node is passed, and every
                // private item under it inherits that mount.
                WalkPrivateChildren(
                    nodeWithPath.Node.Mount,
                    nodeWithPath.Path,
                    fsChildren,
                    ignoredFilter,
                    statusCache,
                    pendingPrivatedDirs);
            }

            if (bSkipPrivate)
                return;

            if (cancelToken.IsCancelled())
                return;

            // Each private directory processed here enqueues its own subdirectories onto the same
            // queue, so this loop drains the whole private subtree breadth-first.
            while (pendingPrivatedDirs.Count > 0)
            {
                PathWithMount pathWithMount =
                    pendingPrivatedDirs.Dequeue();

                if (cancelToken.IsCancelled())
                    return;

                WalkPrivateChildren(
                    pathWithMount.Mount,
                    pathWithMount.Path,
                    fsReader.GetNodesHashed(pathWithMount.Path)
                        ?? new Dictionary<string, FsNode>(
                            PathHelper.GetPathComparer()),
                    ignoredFilter,
                    statusCache,
                    pendingPrivatedDirs);
            }
        }

        /// <summary>
        /// Classifies each controlled child of dirNode, using fsChildren as the disk listing of
        /// dirPath. Directories and files are both struck from fsChildren by name after
        /// classification, and WalkLocalTree relies on this to treat the leftovers as private.
        /// </summary>
        static void WalkControlledChildren(
            WorkspaceInfo wkInfo,
            MountPointWithPath parentMount,
            string dirPath,
            ConfigurationTreeNode dirNode,
            Dictionary<string, FsNode> fsChildren,
            StatusChangedCache changedCache,
            StatusHeadCache headCache,
            Dictionary<MountPointWithPath, IList<ConfigurationTreeNode>> lockCandidates,
            Dictionary<ConfigurationTreeNode, LocalConfigurationNodeStatus> statusCache,
            Queue<NodeWithPath> pendings)
        {
            if (!dirNode.HasChildren)
                return;

            foreach (ConfigurationTreeNode cfgNode in dirNode.Children)
            {
                string nodePath = Path.Combine(dirPath, cfgNode.Name);

                // An xlink's head mount must be expanded before its own status or any descendant's
                // status is asked for; this call also passes unresolved state down from the parent
                // mount.
                if (cfgNode.IsXlink)
                    headCache.InitializeMountCache(cfgNode.Mount.Id);

                if (cfgNode.IsDirectory)
                {
                    // Only directories can start a new mount. An xlinked directory gets a mount id
                    // derived from its xlink GUID and the parent mount id, plus its repository
                    // spec and workspace-relative cm path. Other directories keep the parent's
                    // mount, which files below them later use to group lock candidates.
                    MountPointWithPath nodeMount = cfgNode.IsXlink ?
                        new MountPointWithPath(
                            MountID.BuildForXlink(cfgNode.Xlink.GUID, parentMount.Id),
                            cfgNode.RepSpec,
                            WorkspacePath.CmPathFromWorkspacePath(nodePath, wkInfo.ClientPath)) :
                        parentMount;

                    FillDirStatus(
                        nodePath,
                        cfgNode,
                        changedCache,
                        headCache,
                        statusCache);

                    fsChildren.Remove(cfgNode.Name);

                    // The directory's own disk listing is read when it is dequeued, not now.
                    pendings.Enqueue(new NodeWithPath(
                        nodeMount,
                        cfgNode,
                        nodePath));
                    continue;
                }

                // Files are classified against the disk node of the same name, and the
                // dynamic-workspace flag is passed through to the change check.
                FillFileStatus(
                    parentMount,
                    nodePath,
                    cfgNode,
                    FsReader.FindFsNode(fsChildren, cfgNode.Name),
                    wkInfo.IsDynamic,
                    changedCache,
                    headCache,
                    lockCandidates,
                    statusCache);

                fsChildren.Remove(cfgNode.Name);
            }
        }

        /// <summary>
        /// Records only ignored private items: each gets a new PrivateConfigurationTreeNode keyed
        /// in statusCache with the Ignored status, and non-ignored private items get no entry.
        /// Every private directory is queued for the second phase whether or not it is ignored, so
        /// the contents of ignored directories are still visited.
        /// </summary>
        static void WalkPrivateChildren(
            MountPoint mount,
            string dirPath,
            Dictionary<string, FsNode> fsChildren,
            IIgnoredFilter ignoredFilter,
            Dictionary<ConfigurationTreeNode, LocalConfigurationNodeStatus> statusCache,
            Queue<PathWithMount> pendingPrivatedDirs)
        {
            // No filter means nothing can be marked ignored, and it also means no private
            // directory is queued.
            if (ignoredFilter == null ||
                fsChildren.Count == 0)
                return;

            foreach (FsNode fsNode in fsChildren.Values)
            {
                string nodePath = Path.Combine(dirPath, fsNode.Name);

                if (fsNode.IsDir)
                    pendingPrivatedDirs.Enqueue(new PathWithMount(nodePath, mount));

                if (!ignoredFilter.IsIgnored(nodePath))
                    continue;

                ConfigurationTreeNode cfgNode =
                    new PrivateConfigurationTreeNode(
                        mount,
                        fsNode,
                        dirPath);

                statusCache[cfgNode] = new LocalConfigurationNodeStatus(
                    LocalConfigurationNodeStatus.Statuses.Ignored);
            }
        }

        /// <summary>
        /// A None result stores nothing, so files with no status have no entry in statusCache. When
        /// the under-unresolved-xlink flag is set, the xlink from the head cache is attached to the
        /// status.
        /// </summary>
        static void FillFileStatus(
            MountPointWithPath mount,
            string path,
            ConfigurationTreeNode cfgNode,
            FsNode fsNode,
            bool bIsVfs,
            StatusChangedCache changedCache,
            StatusHeadCache headCache,
            Dictionary<MountPointWithPath, IList<ConfigurationTreeNode>> lockCandidates,
            Dictionary<ConfigurationTreeNode, LocalConfigurationNodeStatus> statusCache)
        {
            LocalConfigurationNodeStatus.Statuses statuses = GetFileStatuses(
                mount, path, cfgNode, fsNode, bIsVfs, changedCache, headCache, lockCandidates);

            if (statuses == LocalConfigurationNodeStatus.Statuses.None)
                return;

            LocalConfigurationNodeStatus status = new LocalConfigurationNodeStatus(statuses);

            if (status.IsUnderUnresolvedXlink)
                status.SetUnresolvedXlink(headCache.GetUnresolvedXlink(cfgNode));

            statusCache[cfgNode] = status;
        }

        /// <summary>
        /// Accumulates flags in two groups: disk and xlink facts (NotOnDisk, UnderUnresolvedXlink),
        /// then change facts. Example: a file present on disk and unedited, with local revision id
        /// 10 and head revision id 12 and not checked out, yields OutOfDate and is added as a lock
        /// candidate.
        /// </summary>
        static LocalConfigurationNodeStatus.Statuses GetFileStatuses(
            MountPointWithPath mount,
            string path,
            ConfigurationTreeNode cfgNode,
            FsNode fsNode,
            bool bIsVfs,
            StatusChangedCache changedCache,
            StatusHeadCache headCache,
            Dictionary<MountPointWithPath, IList<ConfigurationTreeNode>> lockCandidates)
        {
            LocalConfigurationNodeStatus.Statuses statuses =
                LocalConfigurationNodeStatus.Statuses.None;

            if (fsNode.IsMissing)
                statuses |= LocalConfigurationNodeStatus.Statuses.NotOnDisk;

            bool bIsUnderUnresolvedXlink =
                headCache.IsUnderUnresolvedXlink(cfgNode);

            if (bIsUnderUnresolvedXlink)
                statuses |= LocalConfigurationNodeStatus.Statuses.UnderUnresolvedXlink;

            // A node without revision info is never looked up in the change cache or the head
            // cache, and it is not a lock candidate.
            if (cfgNode.RevInfo == null)
                return statuses;

            StatusChangedCache.Entry chgEntry = changedCache.GetEntry(
                cfgNode.Mount.Id, cfgNode.RevInfo);

            // An added item returns Added alone, dropping any NotOnDisk or UnderUnresolvedXlink
            // flag set above, and it is not added as a lock candidate.
            if (chgEntry != null && chgEntry.Added)
                return LocalConfigurationNodeStatus.Statuses.Added;

            LocalConfigurationNodeStatus.Statuses chgStatuses =
                LocalConfigurationNodeStatus.Statuses.None;

            if (chgEntry != null && chgEntry.Copied)
                chgStatuses |= LocalConfigurationNodeStatus.Statuses.Copied;

            if (chgEntry != null && chgEntry.Replaced)
                chgStatuses |= LocalConfigurationNodeStatus.Statuses.Replaced;

            if (IsChanged(path, cfgNode, fsNode, bIsVfs))
                chgStatuses |= LocalConfigurationNodeStatus.Statuses.Changed;

            // Head comparisons are skipped under an unresolved xlink, so such files never get
            // DeletedOnServer or OutOfDate.
            if (!bIsUnderUnresolvedXlink)
            {
                RevInfo headRev = headCache.GetHeadRevision(cfgNode);

                if (IsDeletedOnHead(chgEntry, headRev))
                    chgStatuses |= LocalConfigurationNodeStatus.Statuses.DeletedOnServer;

                if (IsOutOfDate(cfgNode, chgEntry, headRev))
                    chgStatuses |= LocalConfigurationNodeStatus.Statuses.OutOfDate;
            }

            // Checked-out files return here and never become lock candidates; every other file
            // with revision info that is not added reaches AddLockCandidate.
            if (cfgNode.RevInfo.CheckedOut)
            {
                chgStatuses |= LocalConfigurationNodeStatus.Statuses.CheckedOut;
                return statuses | chgStatuses;
            }

            AddLockCandidate(mount, cfgNode, lockCandidates);

            return statuses | chgStatuses;
        }

        /// <summary>
        /// Follows the same pattern as FillFileStatus for directories: a None result stores
        /// nothing, and a status under an unresolved xlink carries that xlink.
        /// </summary>
        static void FillDirStatus(
            string path,
            ConfigurationTreeNode cfgNode,
            StatusChangedCache changedCache,
            StatusHeadCache headCache,
            Dictionary<ConfigurationTreeNode, LocalConfigurationNodeStatus> statusCache)
        {
            LocalConfigurationNodeStatus.Statuses statuses = GetDirStatuses(
                path, cfgNode, changedCache, headCache);

            if (statuses == LocalConfigurationNodeStatus.Statuses.None)
                return;

            LocalConfigurationNodeStatus status = new LocalConfigurationNodeStatus(statuses);

            if (status.IsUnderUnresolvedXlink)
                status.SetUnresolvedXlink(headCache.GetUnresolvedXlink(cfgNode));

            statusCache[cfgNode] = status;
        }

        /// <summary>
        /// Directories get only UnderUnresolvedXlink, Added or DeletedOnServer; they are never
        /// checked for content changes, out-of-date state or locks.
        /// </summary>
        static LocalConfigurationNodeStatus.Statuses GetDirStatuses(
            string path,
            ConfigurationTreeNode cfgNode,
            StatusChangedCache changedCache,
            StatusHeadCache headCache)
        {
            LocalConfigurationNodeStatus.Statuses statuses =
                LocalConfigurationNodeStatus.Statuses.None;

            bool bIsUnderUnresolvedXlink = headCache.IsUnderUnresolvedXlink(cfgNode);

            // Under an unresolved xlink only this flag is returned, before revision info is even
            // checked.
            if (bIsUnderUnresolvedXlink)
            {
                statuses |= LocalConfigurationNodeStatus.Statuses.UnderUnresolvedXlink;
                return statuses;
            }

            if (cfgNode.RevInfo == null)
                return statuses;

            StatusChangedCache.Entry chgEntry = changedCache.GetEntry(
                cfgNode.Mount.Id, cfgNode.RevInfo);

            if (chgEntry != null && chgEntry.Added)
                return LocalConfigurationNodeStatus.Statuses.Added;

            RevInfo headRev = headCache.GetHeadRevision(cfgNode);

            if (IsDeletedOnHead(chgEntry, headRev))
                statuses |= LocalConfigurationNodeStatus.Statuses.DeletedOnServer;

            return statuses;
        }

        /// <summary>
        /// Missing nodes, and controlled files that are directories on disk, report unchanged; the
        /// actual comparison is delegated with the node's local info and its checked-out state.
        /// </summary>
        static bool IsChanged(
            string path, ConfigurationTreeNode cfgNode, FsNode fsNode, bool bIsVfs)
        {
            if (fsNode.IsMissing)
                return false;

            if (fsNode.IsDir)
                return false;

            return ChangedFileChecker.IsChangedFsNode(
                    cfgNode.LocalInfo,
                    path,
                    fsNode,
                    bIsVfs,
                    cfgNode.RevInfo.CheckedOut);
        }

        /// <summary>
        /// An item absent from the head tree counts as deleted on the server unless its change
        /// entry is a copy that replaced nothing. Example: an item with no head revision and no
        /// change entry is flagged; an item with no head revision whose entry is Copied with no
        /// replaced revision is not.
        /// </summary>
        static bool IsDeletedOnHead(StatusChangedCache.Entry chgEntry, RevInfo headRev)
        {
            if (headRev != null)
                return false;

            return chgEntry == null || !chgEntry.SimpleCopied;
        }

        /// <summary>
        /// Compares revision ids with the head, choosing which local id to use: the node's own
        /// revision when there is no change entry, the replaced revision when the entry replaced
        /// one, otherwise the entry's revision. Example: no entry, local id 10 and head id 12 gives
        /// true; no head revision gives false, leaving that case to IsDeletedOnHead.
        /// </summary>
        static bool IsOutOfDate(
            ConfigurationTreeNode localNode,
            StatusChangedCache.Entry chgEntry,
            RevInfo headRev)
        {
            if (headRev == null)
                return false;

            if (chgEntry == null)
                return localNode.RevInfo.Id != headRev.Id;

            if (chgEntry.Replaced)
                return chgEntry.ReplacedRevInfo.Id != headRev.Id;

            return chgEntry.RevInfo.Id != headRev.Id;
        }

        /// <summary>
        /// Groups candidates by mount so that LocksSearcher receives one node list per mount; the
        /// list is created the first time its mount appears.
        /// </summary>
        static void AddLockCandidate(
            MountPointWithPath mount,
            ConfigurationTreeNode node,
            Dictionary<MountPointWithPath, IList<ConfigurationTreeNode>> lockCandidates)
        {
            IList<ConfigurationTreeNode> subMountNodes;
            if (!lockCandidates.TryGetValue(mount, out subMountNodes))
            {
                subMountNodes = new List<ConfigurationTreeNode>();
                lockCandidates.Add(mount, subMountNodes);
            }

            subMountNodes.Add(node);
        }

        /// <summary>
        /// Every locked node ends up in statusCache: a node with no status from the walk first gets
        /// a None status, and then the lock status and the owner name resolved from the lock's SEID
        /// data are added. One resolver is shared by all locks in the call.
        /// </summary>
        static void FillLockedItems(
            Dictionary<ConfigurationTreeNode, LockInfo> serverLocks,
            Dictionary<ConfigurationTreeNode, LocalConfigurationNodeStatus> statusCache)
        {
            LockOwnerNameResolver seidResolver = new LockOwnerNameResolver();

            foreach (KeyValuePair<ConfigurationTreeNode, LockInfo> item in serverLocks)
            {
                LocalConfigurationNodeStatus entry;
                if (!statusCache.TryGetValue(item.Key, out entry))
                {
                    entry = new LocalConfigurationNodeStatus(
                        LocalConfigurationNodeStatus.Statuses.None);
                    statusCache[item.Key] = entry;
                }

                entry.AddLockInfo(item.Value.Status, seidResolver.GetSeidName(item.Value.SEIDData));
            }
        }

        /// <summary>
        /// Iterates statusCache, so nodes in the set that have no status entry are skipped. A node
        /// is flagged only when the searcher put it in the set and it is both OutOfDate and
        /// Changed, that is, a local edit on top of a stale revision.
        /// </summary>
        static void FillCannotMergeItems(
            HashSet<ConfigurationTreeNode> lockableItems,
            Dictionary<ConfigurationTreeNode, LocalConfigurationNodeStatus> statusCache)
        {
            foreach (KeyValuePair<ConfigurationTreeNode, LocalConfigurationNodeStatus> item
                in statusCache)
            {
                if (!lockableItems.Contains(item.Key))
                    continue;

                if (!item.Value.IsOutOfDate || !item.Value.IsChanged)
                    continue;

                item.Value.SetCannotMerge();
            }
        }

        /// <summary>
        /// A queued controlled directory: its mount with path (used to derive xlink mounts and
        /// group lock candidates), its configuration node and its absolute disk path.
        /// </summary>
        class NodeWithPath
        {
            internal readonly MountPointWithPath Mount;
            internal readonly ConfigurationTreeNode Node;
            internal readonly string Path;

            internal NodeWithPath(
                MountPointWithPath mount,
                ConfigurationTreeNode node,
                string path)
            {
                Mount = mount;
                Node = node;
                Path = path;
            }
        }

        /// <summary>
        /// A queued private directory: its disk path and the plain mount of the controlled
        /// directory it was found under.
        /// </summary>
        class PathWithMount
        {
            internal readonly MountPoint Mount;
            internal readonly string Path;

            internal PathWithMount(string path, MountPoint mount)
            {
                Mount = mount;
                Path = path;
            }
        }
    }
}
