/*
 * Keeps one workspace's loaded item tree, its pending-changes tree and its loaded changeset in
 * memory. They are loaded lazily from the tree file and reloaded whenever that file's stamp no
 * longer matches the one recorded at the last load or save. Most entry points take the reader
 * lock, call Initialize, and then answer through three helpers built over the root node: a node
 * searcher for paths, a mount-point searcher layered on it, and an item finder keyed by item that
 * uses both. Initialize upgrades to the writer lock only when a load is needed, and writers
 * downgrade again so a caller's reader lock survives. Methods prefixed Unsafe take no lock and
 * hand out live nodes, while the other queries return clones and most mutators keep the item
 * finder in step by removing and re-adding nodes around each change.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;
using Codice.Client.Common.FsNodeReaders;
using Codice.Client.Common.Threading;
using Codice.Client.Common.WkTree;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.LogWrapper;
using Codice.Utils;

using SelectorSolver = Codice.CM.WorkspaceServer.SelectorSolver;
using XlinkNode = Codice.Client.Commands.WkTree.XlinkWorkspaceTreeNode;
using WkTreeNode = Codice.Client.Commands.WkTree.WorkspaceTreeNode;
using CmPath = Codice.CM.Common.CmPath;

namespace Codice.CM.WorkspaceServer.Tree
{
    public class WorkspaceTree
    {
        /// <summary>
        /// Records how AcquireWriterLock got the writer lock, so ReleaseWriterLock can undo it the
        /// same way: a downgrade with the saved cookie when it was an upgrade from a reader lock, a
        /// plain release otherwise. It is passed by ref because the downgrade takes the cookie by
        /// ref.
        /// </summary>
        internal struct WriterLockInfo
        {
            internal readonly bool IsUpgradedReaderLock;
            internal PlasticLockCookie UpgradeLockCookie;

            internal WriterLockInfo(PlasticLockCookie upgradeLockCookie, bool bIsUpgradedReaderLock)
            {
                UpgradeLockCookie = upgradeLockCookie;
                IsUpgradedReaderLock = bIsUpgradedReaderLock;
            }
        }

        /// <summary>
        /// Sentinel stored in mLoadedChangesetId once SetAsGameUIWorkspace runs; both
        /// GetLoadedChangeset overloads report -1 instead of returning it.
        /// </summary>
        public const long GAME_UI_WORKSPACE_LOADED_CHANGESET = -5;

        internal bool IsReaderLockHeld { get { return mLock.IsReaderLockHeld; } }

        internal void AcquireReaderLock()
        {
            mLock.AcquireReaderLock(-1);
        }

        internal void ReleaseReaderLock()
        {
            mLock.ReleaseReaderLock();
        }

        /// <summary>
        /// When the calling thread already holds the reader lock it upgrades instead of acquiring
        /// from scratch, which is what lets Initialize load the tree from inside any reader-locked
        /// method. The returned info must go to ReleaseWriterLock so that the thread ends up
        /// holding its reader lock again.
        /// </summary>
        internal WriterLockInfo AcquireWriterLock()
        {
            if (mLock.IsReaderLockHeld)
                return new WriterLockInfo(mLock.UpgradeToWriterLock(-1), true);
            
            mLock.AcquireWriterLock(-1);
            return new WriterLockInfo(new PlasticLockCookie(), false);
        }

        /// <summary>
        /// Downgrading gives back the reader lock the caller held before the upgrade, so the
        /// caller's own later ReleaseReaderLock still matches; only a writer lock acquired from
        /// scratch is released outright.
        /// </summary>
        internal void ReleaseWriterLock(ref WriterLockInfo lockInfo)
        {
            if (lockInfo.IsUpgradedReaderLock)
            {
                mLock.DowngradeFromWriterLock(ref lockInfo.UpgradeLockCookie);
                return;
            }

            mLock.ReleaseWriterLock();
        }

        /// <summary>
        /// Forces the lazy load under the reader lock; Initialize upgrades to the writer lock only
        /// if the tree must be built or rebuilt.
        /// </summary>
        internal void InitializeIfNeeded()
        {
            AcquireReaderLock();

            try
            {
                Initialize();
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Replaces the whole tree with a single root node for another repository: the
        /// pending-changes tree is dropped, the loaded changeset becomes the new root's changeset,
        /// and all three helpers are rebuilt because they were built over the old root. Initialize
        /// runs first so that mbInitialized is set and a later call does not load the old file over
        /// these values while the stamp still matches. Nothing is written to disk here.
        /// </summary>
        internal void CleanWorkspaceForNewRepository(
            RepositoryInfo newRepInfo, TreeNode newRepRoot)
        {
            WriterLockInfo writerLock = AcquireWriterLock();

            try
            {
                Initialize();

                RepositorySpec repSpec = newRepInfo.GetRepSpec();

                // The revision info stored in the node is whatever the shared revision-info cache
                // returns from Add for this repository; the same pattern is used wherever
                // revisions enter the tree.
                RevisionInfo revInfo = TreeRevisionInfoCacheFactory.
                    Get().Add(repSpec, newRepRoot.RevInfo);

                mRootNode = Codice.Client.Common.
                    WkTree.WorkspaceNodeBuilder.CreateStandardNode(
                        repSpec, revInfo, null, string.Empty,
                        newRepRoot.ItemFSProtection);

                mRootChangesNode = null;

                mLoadedChangesetId = newRepRoot.RevInfo.Changeset;

                // Rebuilt in the same dependency order as BuildWorkspaceSearchersBasedOnRootNode:
                // node searcher first, then the mount-point searcher over it, then the item finder
                // over both.
                mNodeSearcher = new WorkspaceNodeSearcher(mWkInfo, mRootNode, mPathStrSeparator);

                mMountPointSearcher = new WorkspaceMountPointSearcher(mNodeSearcher);

                mItemFinder = new WorkspaceTreeItemFinder(mNodeSearcher, mMountPointSearcher);
            }
            finally
            {
                ReleaseWriterLock(ref writerLock);
            }
        }

        /// <summary>
        /// Uses InitializeLoadedChangesetId rather than Initialize, so on an unloaded or stale
        /// workspace only the loaded changeset is read from the tree file instead of the whole tree
        /// being built.
        /// </summary>
        internal bool IsGameUIWorkspace()
        {
            AcquireReaderLock();

            try
            {
                InitializeLoadedChangesetId();

                return mLoadedChangesetId == GAME_UI_WORKSPACE_LOADED_CHANGESET;
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Changes only the in-memory changeset id; it reaches disk with the next Save.
        /// </summary>
        internal void SetAsGameUIWorkspace()
        {
            WriterLockInfo writerLock = AcquireWriterLock();

            try
            {
                Initialize();

                mLoadedChangesetId = GAME_UI_WORKSPACE_LOADED_CHANGESET;
            }
            finally
            {
                ReleaseWriterLock(ref writerLock);
            }
        }

        /// <summary>
        /// Returns -1 for a workspace marked as game UI, so callers never see the -5 sentinel.
        /// </summary>
        internal long GetLoadedChangeset()
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                if (mLoadedChangesetId == GAME_UI_WORKSPACE_LOADED_CHANGESET)
                    return -1;

                return mLoadedChangesetId;
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// For a mount whose root node is the workspace root this is the workspace's loaded
        /// changeset; for any other mount it is the changeset recorded in the xlink of the mount's
        /// root node. Example: a mount rooted at an xlink pointing to changeset 42 returns 42
        /// whatever mLoadedChangesetId holds.
        /// </summary>
        internal long GetLoadedChangeset(MountPointWithPath mount)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                if (mLoadedChangesetId == GAME_UI_WORKSPACE_LOADED_CHANGESET)
                    return -1;

                WkTreeNode mountPointRootNode = mMountPointSearcher.GetMountPointRootNode(
                    mount);

                if (mountPointRootNode == mRootNode)
                    return mLoadedChangesetId;

                return XlinkNode.GetXlink(mountPointRootNode).ChangesetId;
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        internal void UpdateLoadedChangeset(long csetId)
        {
            // -1 is rejected by the assertion; it is also the initial value of mLoadedChangesetId
            // and what GetLoadedChangeset reports for a game UI workspace. Like
            // SetAsGameUIWorkspace, the new value stays in memory until Save.
            CmAssert.AssertTrue(csetId != -1);

            WriterLockInfo writerLock = AcquireWriterLock();

            try
            {
                Initialize();

                mLoadedChangesetId = csetId;
            }
            finally
            {
                ReleaseWriterLock(ref writerLock);
            }
        }

        /// <summary>
        /// The Unsafe methods take no lock themselves; callers hold the reader or writer lock
        /// around them and around any use of what they return, since these are the live internal
        /// nodes and not clones.
        /// </summary>
        internal WkTreeNode UnsafeGetInternalRootNode()
        {
            Initialize();

            return mRootNode;
        }

        /// <summary>
        /// The path is cleaned here, so callers may pass an uncleaned workspace path; the cm-path
        /// variant below does no cleaning.
        /// </summary>
        internal WkTreeNode UnsafeGetInternalNode(string wkPath)
        {
            Initialize();

            string path = WorkspacePath.GetCleanWorkspacePath(wkPath);

            return mNodeSearcher.GetNodeForPath(path, 
                WorkspaceNodeSearcher.SearchPathOptions.IsCleanPath);
        }

        internal WkTreeNode UnsafeGetInternalNodeFromCmPath(string cmPath)
        {
            Initialize();

            return mNodeSearcher.GetNodeForPath(cmPath, 
                 WorkspaceNodeSearcher.SearchPathOptions.IsCmPath);
        }

        /// <summary>
        /// Returns the existing changes tree. With none yet it returns null unless bForceCreate is
        /// set, in which case an empty root changes node is created that carries the root node's
        /// revision info and status None.
        /// </summary>
        internal TreeChangedNode UnsafeGetInternalChangesTree(bool bForceCreate)
        {
            Initialize();

            if (mRootChangesNode != null)
                return mRootChangesNode;

            if (!bForceCreate)
                return null;

            mLog.Debug("GetChangesTree - Creating new mRootChangesNode");

            mRootChangesNode = new TreeChangedNode(
                string.Empty,
                mRootNode.RevInfo,
                TreeNodeStatus.None);

            return mRootChangesNode;
        }

        /// <summary>
        /// Starts from the node the searcher returns for the path with the LastControlledNodeOnPath
        /// and ReturnParent options and walks up to the root, collecting every xlink node met, so
        /// the list is ordered nearest first and is empty when no xlink lies above.
        /// </summary>
        internal List<XlinkNode> UnsafeGetXlinksParentsOf(string path)
        {
            Initialize();

            List<XlinkNode> parents = new List<XlinkNode>();

            for (var wkNode = mNodeSearcher.GetNodeForPath(
                     path,
                     WorkspaceNodeSearcher.SearchPathOptions.LastControlledNodeOnPath
                     | WorkspaceNodeSearcher.SearchPathOptions.ReturnParent);
                 wkNode != null; wkNode = wkNode.Parent)
            {
                if (XlinkNode.IsXlinkWkNode(wkNode))
                    parents.Add((XlinkNode)wkNode);
            }

            return parents;
        }

        internal void UnsafeUpdateExistingNodeRevision(string path, RevisionInfo revInfo)
        {
            Initialize();

            WkTreeNode node = mNodeSearcher.GetNodeForPath(
                path, WorkspaceNodeSearcher.SearchPathOptions.None);

            DoUpdateExistingNodeRevisionAndLocalInfo(node, revInfo, node.LocalInfo);
        }

        internal WkTreeNode UnsafeGetNodeForPath(string path)
        {
            Initialize();

            WkTreeNode wkNode = mNodeSearcher.GetNodeForPath(
                path, WorkspaceNodeSearcher.SearchPathOptions.None);

            return wkNode;
        }

        internal void UnsafeUpdateExistingNodeRevision(
            WkTreeNode wkNode, RevisionInfo revInfo)
        {
            Initialize();

            DoUpdateExistingNodeRevisionAndLocalInfo(wkNode, revInfo, wkNode.LocalInfo);
        }

        /// <summary>
        /// Keeps the node's local timestamp but replaces size and hash; a node without local info
        /// keeps none, so the given size and hash are dropped. Example: local info (t, 10, h1) with
        /// size 12 and hash h2 becomes (t, 12, h2).
        /// </summary>
        internal void UnsafeUpdateExistingNodeRevisionAndLocalSizeHash(
            string path, RevisionInfo revInfo, long size, HashInfo hash)
        {
            Initialize();

            WkTreeNode node = mNodeSearcher.GetNodeForPath(
                path, WorkspaceNodeSearcher.SearchPathOptions.None);

            FileLocalInfo localInfo = node.LocalInfo != null ?
                new FileLocalInfo(
                    node.LocalInfo.UtcTimestamp, size, hash) : null;

            DoUpdateExistingNodeRevisionAndLocalInfo(node, revInfo, localInfo);
        }

        internal MountPoint UnsafeGetMountPointFromInternalNode(WkTreeNode internalWkNode)
        {
            Initialize();

            return mMountPointSearcher.GetMountPointFromNode(internalWkNode);
        }

        /// <summary>
        /// Unlike CleanChangesTree this takes no lock, and it logs only when a changes tree
        /// actually existed.
        /// </summary>
        internal void UnsafeCleanInternalChangesTree()
        {
            Initialize();

            if (mRootChangesNode == null)
                return;

            mRootChangesNode = null;
            mLog.Debug("Clean changes tree");
        }

        /// <summary>
        /// The list is computed from the current root on every call rather than kept.
        /// </summary>
        internal IList<MountPointWithPath> GetMountPoints()
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                return WorkspaceMountPointSearcher.GetWorkspaceMountPoints(mRootNode);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Unlike GetMountPointFromCmPath this neither locks nor calls Initialize, so the
        /// mount-point searcher must already have been built.
        /// </summary>
        internal MountPointWithPath UnsafeGetMountPointFromCmPath(string cmPath)
        {
            return mMountPointSearcher.GetMountPointFromCmPath(cmPath);
        }

        internal MountPointWithPath GetMountPointFromCmPath(string cmPath)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                return mMountPointSearcher.GetMountPointFromCmPath(cmPath);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Drops the in-memory changes tree under the writer lock; the changes file is rewritten
        /// only by Save.
        /// </summary>
        internal void CleanChangesTree()
        {
            WriterLockInfo writerLockInfo = AcquireWriterLock();

            try
            {
                Initialize();

                mRootChangesNode = null;
                mLog.Debug("Clean changes tree");
            }
            finally
            {
                ReleaseWriterLock(ref writerLockInfo);
            }
        }

        /// <summary>
        /// Returns a clone, covering the whole subtree when bRecurse is set, or null when no node
        /// exists at the path.
        /// </summary>
        internal WkTreeNode GetWorkspaceTree(string path, bool bRecurse)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                string cleanPath = WorkspacePath.GetCleanWorkspacePath(path);

                WkTreeNode wkNode = mNodeSearcher.GetNodeForPath(
                    cleanPath,
                    WorkspaceNodeSearcher.SearchPathOptions.IsCleanPath);

                return CloneWorkspaceTreeNode(wkNode, cleanPath,
                    bRecurse ? WorkspaceTreeRecursion.All : WorkspaceTreeRecursion.None);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// One node cache is shared by every lookup in the batch. The result has one entry per
        /// input path in the same order, with null wherever no node exists.
        /// </summary>
        internal List<WkTreeNode> GetWorkspaceTrees(
            List<string> paths,
            WorkspaceTreeRecursion recursion)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                List<WkTreeNode> workspaceTreeNode = new List<WkTreeNode>(paths.Count);

                WorkspaceTreeNodeCache wkNodeCache = new WorkspaceTreeNodeCache();

                foreach (string item in paths)
                {
                    string cleanPath = WorkspacePath.GetCleanWorkspacePath(item);

                    WkTreeNode wkNode = mNodeSearcher.GetNodeForPathWithNodeCache(
                        cleanPath,
                        WorkspaceNodeSearcher.SearchPathOptions.IsCleanPath,
                        wkNodeCache);

                    workspaceTreeNode.Add(CloneWorkspaceTreeNode(wkNode, cleanPath, recursion));
                }

                return workspaceTreeNode;
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Unlike the other getters the path is not cleaned here, so it must already be a clean
        /// workspace path. The clone's path is rebuilt from the node's own names, so its casing
        /// comes from the tree.
        /// </summary>
        internal WkTreeNode GetWorkspaceTreeNode(string cleanPath)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                WkTreeNode wkNode = mNodeSearcher.GetNodeForPath(cleanPath,
                    WorkspaceNodeSearcher.SearchPathOptions.IsCleanPath);

                if (wkNode == null)
                    return null;

                string wkPath = WorkspaceNodeOperations.GetPath(wkNode, mWkInfo.ClientPath, mPathSeparator);

                return WorkspaceNodeCloner.CloneNode(wkNode, wkPath);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        internal RepositorySpec GetRepSpecForItem(string path)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                string cleanPath = WorkspacePath.GetCleanWorkspacePath(path);

                WkTreeNode wkNode = mNodeSearcher.GetNodeForPath(
                    cleanPath,
                    WorkspaceNodeSearcher.SearchPathOptions.IsCleanPath);

                if (wkNode == null)
                    return null;

                return wkNode.RepSpec;
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Delegates with a null cache; batch callers pass a shared WorkspaceTreeNodeCache instead.
        /// </summary>
        internal WkTreeNode GetLoadedRevisionForItem(string path)
        {
            return GetLoadedRevisionForItemWithNodeCache(path, null);
        }

        internal WkTreeNode GetLoadedRevisionForItemWithNodeCache(
            string path, WorkspaceTreeNodeCache wkNodeCache)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                string cleanPath = WorkspacePath.GetCleanWorkspacePath(path);

                WkTreeNode wkNode = mNodeSearcher.GetNodeForPathWithNodeCache(cleanPath,
                    WorkspaceNodeSearcher.SearchPathOptions.IsCleanPath,
                    wkNodeCache);

                if (wkNode == null)
                    return null;

                string wkPath = WorkspaceNodeOperations.GetPath(wkNode, mWkInfo.ClientPath, mPathSeparator);

                return WorkspaceNodeCloner.CloneNode(wkNode, wkPath);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Resolves the directory, then takes the named child, or the directory itself when
        /// itemName is null or empty; null when either lookup finds nothing.
        /// </summary>
        internal WkTreeNode GetLoadedRevisionForItem(string dir, string itemName)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                WkTreeNode foundNode = null;

                dir = WorkspacePath.GetCleanWorkspacePath(dir);

                WkTreeNode parentNode = mNodeSearcher.GetNodeForPath(
                    dir, WorkspaceNodeSearcher.SearchPathOptions.IsCleanPath);

                if (parentNode == null)
                    return null;

                if (string.IsNullOrEmpty(itemName))
                    foundNode = parentNode;
                else
                    foundNode = WorkspaceNodeOperations.GetChild(parentNode, itemName);

                if (foundNode == null)
                    return null;

                // The clone's path is the client path for the root node, the cleaned directory
                // when the directory itself was requested, and otherwise the directory combined
                // with the child's stored name. Example: dir c:\wk\src and item a.cs give
                // c:\wk\src\a.cs.
                string itemPath = foundNode == mRootNode ?
                    mWkInfo.ClientPath :
                    foundNode == parentNode ? dir : Path.Combine(dir, foundNode.Name);

                return WorkspaceNodeCloner.CloneNode(foundNode, itemPath);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        internal WkTreeNode GetLoadedRevisionForItem(MountPointWithPath mount, object itemId)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                WkTreeNode wkNode = null;

                // The finder's invalidated state is recorded before the lookup and restored
                // afterwards, even when the lookup throws, so a finder that was invalidated stays
                // invalidated and whatever this lookup built under the shared reader lock is
                // dropped again.
                bool bWasInvalidated = mItemFinder.IsInvalidated;

                try
                {
                    wkNode = mItemFinder.GetItemNode(mount, itemId);
                }
                finally
                {
                    if (bWasInvalidated)
                        mItemFinder.Invalidate();
                }

                if (wkNode == null)
                    return null;

                string wkPath = WorkspaceNodeOperations.GetPath(wkNode, mWkInfo.ClientPath, mPathSeparator);

                var clonedNode = WorkspaceNodeCloner.CloneNode(wkNode, wkPath);

                return clonedNode;
            } finally
            {
                ReleaseReaderLock();
            }
        }

        internal bool IsValidCmPathForItem(MountPointId mountId, string itemCmPath, object itemId)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                return mItemFinder.IsValidCmPathForItem(mountId, itemCmPath, itemId);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// itemCmPaths and itemIds are parallel lists read by the same index, so itemIds needs at
        /// least as many entries. A path the finder confirms for its item is kept; otherwise the
        /// finder's current cm path for that item takes its place, so the result always lines up
        /// with the input.
        /// </summary>
        internal List<string> GetValidCmPathsForItems(MountPointWithPath mount, List<string> itemCmPaths, List<object> itemIds)
        {
            WorkspaceTreeNodeCache wkNodeCache = new WorkspaceTreeNodeCache();
            List<string> result = new List<string>(itemCmPaths.Count);

            AcquireReaderLock();

            try
            {
                Initialize();

                for (int i = 0; i < itemCmPaths.Count; ++i)
                {
                    if (mItemFinder.IsValidCmPathForItemWithNodeCache(
                        mount.Id, itemCmPaths[i], itemIds[i], wkNodeCache))
                    {
                        result.Add(itemCmPaths[i]);
                        continue;
                    }

                    result.Add(mItemFinder.GetItemCmPath(mount, itemIds[i]));
                }

                return result;
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        internal bool IsItemLoaded(MountPointWithPath mount, object itemId)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                return mItemFinder.IsItemLoaded(mount, itemId);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        internal bool IsItemUnderFolder(
            MountPointWithPath mount,
            string itemCmPath, object itemId,
            object folderId)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                return mItemFinder.IsItemUnderFolder(mount, itemCmPath, itemId, folderId);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        internal string GetItemCmPath(MountPointWithPath mount, object itemId)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                return mItemFinder.GetItemCmPath(mount, itemId);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        internal List<bool> AreItemsLoadedOnMountId(
            MountPointId mountId, List<object> itemIds)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                return mItemFinder.AreItemsLoaded(mountId, itemIds);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        internal bool IsItemLoadedOnMountId(MountPointId mountId, object itemId)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                return mItemFinder.IsItemLoadedOnMountId(mountId, itemId);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Marks the item finder invalidated after making sure the tree is loaded; only the reader
        /// lock is taken for this.
        /// </summary>
        internal void InvalidateItemFinder()
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                mItemFinder.Invalidate();
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        internal Dictionary<object, object> BuildLoadedItemsCache(MountPointWithPath mount)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                return mItemFinder.BuildLoadedItemsCache(mount);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// A repository matching the workspace root returns the root mount point at once. Otherwise
        /// every mount point is scanned: a repository mounted at two places raises
        /// RepositoryLoadedTwiceException naming both, and one mounted nowhere yields null.
        /// GetMountPoints takes the reader lock again on this thread while it is already held.
        /// </summary>
        internal MountPointWithPath GetMountPointFromRep(RepositorySpec repSpec)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                if (mRootNode.RepSpec.Equals(repSpec))
                {
                    return MountPointWithPath.BuildWorkspaceRootMountPoint(
                        mRootNode.RepSpec);
                }

                IList<MountPointWithPath> mountPoints = GetMountPoints();

                MountPointWithPath mountPoint = null;

                foreach (MountPointWithPath mpItem in mountPoints)
                {
                    if (!mpItem.RepSpec.Equals(repSpec))
                        continue;

                    if (mountPoint != null)
                        throw new RepositoryLoadedTwiceException(mountPoint, mpItem);

                    mountPoint = mpItem;
                }

                return mountPoint;
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        internal MountPointWithPath GetMountPointFromId(MountPointId mountId)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                return mMountPointSearcher.GetMountPointWithPath(mountId, mRootNode);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        internal IList<MountPointWithPath> GetMountPointsParentsOfFromRootToBottom(
            string cmPath)
        {
            // The root cm path has no parent mount points, so it returns an empty list without
            // locking or loading the tree.
            if (cmPath == "/")
                return new List<MountPointWithPath>();

            AcquireReaderLock();

            try
            {
                Initialize();

                return mMountPointSearcher.GetMountPointsParentsOfFromRootToBottom(cmPath);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Finds the workspace path of the mount holding a path. It is the client path when the
        /// last controlled node on the path belongs to the root's repository, otherwise the path of
        /// the nearest xlink at or above that node, with the client path as fallback. It returns
        /// null when no controlled node is found at all.
        /// </summary>
        internal string GetMountPointRootPathForPath(string path)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                string cleanPath = WorkspacePath.GetCleanWorkspacePath(path);

                WkTreeNode lastControlledParent = mNodeSearcher.GetNodeForPath(
                    cleanPath,
                    WorkspaceNodeSearcher.SearchPathOptions.IsCleanPath
                    | WorkspaceNodeSearcher.SearchPathOptions.LastControlledNodeOnPath);

                if (lastControlledParent == null)
                    return null;

                if (lastControlledParent.RepSpec.Equals(mRootNode.RepSpec))
                    return mWkInfo.ClientPath;

                for (WkTreeNode parent = lastControlledParent;
                     parent != null;
                     parent = parent.Parent)
                {
                    if (XlinkNode.IsXlinkWkNode(parent))
                        return WorkspaceNodeOperations.GetPath(parent,
                            mWkInfo.ClientPath, mPathSeparator);
                }

                return mWkInfo.ClientPath;
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Maps a workspace cm path to the original cm path relative to its mount point. It
        /// descends from the root child by child while nodes exist, lets the searcher translate the
        /// deepest node reached, then appends the remaining names unchanged. Example: for /a/b/c
        /// where only /a/b exists, if the searcher gives /x for b the result is /x/c; null from the
        /// searcher gives null.
        /// </summary>
        internal string GetMountPointRelativeOriginalCmPath(string cmPath)
        {
            // The root maps to itself with no lock taken.
            if (cmPath == "/")
                return "/";

            // Cleaned with "/" as separator so the split below sees cm-style segments.
            cmPath = WorkspacePath.GetCleanWorkspacePath(cmPath, "/");

            AcquireReaderLock();

            try
            {
                Initialize();

                string[] itemNames = cmPath.Split(new []{'/'},
                    StringSplitOptions.RemoveEmptyEntries);

                WkTreeNode childNode = mRootNode;

                int i = 0;
                for (;i < itemNames.Length; i++)
                {
                    WkTreeNode nextChildNode = WorkspaceNodeOperations.GetChild(
                        childNode, itemNames[i]);

                    if (nextChildNode == null)
                        break;

                    childNode = nextChildNode;
                }

                string relativeCmPath = mNodeSearcher.
                    GetMountPointRelativeOriginalCmPath(childNode);

                if (relativeCmPath == null)
                    return null;

                for (; i < itemNames.Length; i++)
                    relativeCmPath = WorkspacePath.CombineCmPath(relativeCmPath, itemNames[i]);

                return relativeCmPath;
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        internal ClientXlink GetXlinkForMountPoint(MountPointWithPath mount)
        {
            // The workspace root mount has no xlink, so it returns null without locking; it is
            // also null when the mount has no root node in the tree.
            if (mount.IsWorkspaceRoot)
                return null;

            AcquireReaderLock();

            try
            {
                Initialize();

                WkTreeNode wkNode = mMountPointSearcher.GetMountPointRootNode(
                    mount);

                if (wkNode == null)
                    return null;

                return XlinkNode.GetXlink(wkNode);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Uses the last controlled node on the path, so a path below an xlinked directory that has
        /// no node of its own still reports that xlink through GetXlinkForNode.
        /// </summary>
        internal ClientXlink GetXlinkFromPath(string path)
        {
            string cleanPath = WorkspacePath.GetCleanWorkspacePath(path);

            AcquireReaderLock();

            try
            {
                Initialize();

                WkTreeNode wkNode = mNodeSearcher.GetNodeForPath(
                    cleanPath,
                    WorkspaceNodeSearcher.SearchPathOptions.IsCleanPath
                    | WorkspaceNodeSearcher.SearchPathOptions.LastControlledNodeOnPath);

                return GetXlinkForNode(wkNode);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Unlike GetXlinkFromPath this looks only at the exact node, not at its ancestors.
        /// </summary>
        internal ClientXlink GetXlinkForCmPath(string cmPath)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                WkTreeNode wkNode = mNodeSearcher.GetNodeForPath(
                    cmPath, WorkspaceNodeSearcher.SearchPathOptions.IsCmPath);

                return wkNode == null ? null : XlinkNode.GetXlink(wkNode);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        internal ClientXlink GetXlinkForMountPointId(MountPointId mountId)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                // The mount's root node is searched from the workspace root by id; an unknown id
                // gives null.
                WkTreeNode wkNode = mMountPointSearcher.GetMountIdRootNode(mountId, mRootNode);

                if (wkNode == null)
                    return null;

                return XlinkNode.GetXlink(wkNode);
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// newNode.Name carries a full workspace path, not a short name. With no node at that path
        /// a clone is added through CreateNode, which splits the path into parent and name. With a
        /// node of a different runtime type, such as plain versus xlink, a clone replaces it and
        /// takes over its children. With the same type the existing node is updated in place. The
        /// input node itself is never inserted.
        /// </summary>
        internal void UpdateNode(WkTreeNode newNode)
        {
            WriterLockInfo writerLock = AcquireWriterLock();

            try
            {
                Initialize();

                string path = WorkspacePath.GetCleanWorkspacePath(
                    newNode.Name, mPathStrSeparator);

                RevisionInfo revInfo = TreeRevisionInfoCacheFactory.
                    Get().Add(newNode.RepSpec, newNode.RevInfo);

                WkTreeNode wkNode = mNodeSearcher.GetNodeForPath(
                    path, WorkspaceNodeSearcher.SearchPathOptions.IsCleanPath);

                if (wkNode == null)
                {
                    newNode = WorkspaceNodeCloner.CloneNode(newNode, path);

                    WkTreeNode.Update.UpdateRevisionInfo(newNode, revInfo);

                    CreateNode(newNode);
                    return;
                }

                if (!IsSameNodeType(wkNode, newNode))
                {
                    newNode = WorkspaceNodeCloner.CloneNode(newNode, wkNode.Name);

                    WkTreeNode.Update.UpdateRevisionInfo(newNode, revInfo);

                    ReplaceNode(wkNode, newNode);
                    return;
                }

                // The finder entry is removed before the update and re-added after it, so the
                // index reflects the updated revision instead of the old one.
                mItemFinder.RemoveNode(wkNode);

                WkTreeNode.Update.UpdateRepSpecRevisionFsProtAndLocalInfo(
                    wkNode, newNode.RepSpec, revInfo, newNode.LocalInfo,
                    newNode.ItemFsProtection);

                // The xlink data is copied only when the new node is an xlink; the type check
                // above guarantees the existing node is one too, which makes the cast valid.
                if (XlinkNode.IsXlinkWkNode(newNode))
                    XlinkNode.Update.UpdateXlink(
                        (XlinkNode)wkNode, ((XlinkNode)newNode).Xlink);

                mItemFinder.AddNode(wkNode);
            }
            finally
            {
                ReleaseWriterLock(ref writerLock);
            }
        }

        /// <summary>
        /// Counts only the direct children of the directory; a missing directory or one without
        /// children gives 0.
        /// </summary>
        internal long GetNumberWorkspaceRevisionsForDirectory(string directory)
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                directory = WorkspacePath.GetCleanWorkspacePath(directory);

                WkTreeNode wkNode = mNodeSearcher.GetNodeForPath(
                    directory, WorkspaceNodeSearcher.SearchPathOptions.IsCleanPath);

                if (wkNode == null || !wkNode.HasChildren)
                    return 0;

                return wkNode.ChildrenCount;
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// parentPath is used as a clean path without being cleaned. The children are detached
        /// first, then each detached node is removed from the item finder under the mount id of the
        /// parent, so names with no matching child are simply skipped.
        /// </summary>
        internal void RemoveWorkspaceItems(
            string parentPath, HashSet<string> childNames)
        {
            WriterLockInfo writerLock = AcquireWriterLock();

            try
            {
                Initialize();

                WkTreeNode wkNode = mNodeSearcher.GetNodeForPath(parentPath, WorkspaceNodeSearcher.SearchPathOptions.IsCleanPath);

                if (wkNode == null)
                    throw new CmException("ISNOT_WK", parentPath);

                List<WkTreeNode> removedChildren = WorkspaceNodeOperations.
                    RemoveChildren(wkNode, childNames);

                MountPoint mount = UnsafeGetMountPointFromInternalNode(wkNode);

                foreach (WkTreeNode removedChildNode in removedChildren)
                    mItemFinder.RemoveNodeWithMountId(mount.Id, removedChildNode);
            }
            finally
            {
                ReleaseWriterLock(ref writerLock);
            }
        }

        /// <summary>
        /// Returns the detached node so the caller can still use it. Removing the root empties the
        /// whole tree: the root is nulled, the searcher is pointed at null, the finder is
        /// invalidated, and null is returned. Any other node leaves the finder while still attached
        /// to its parent and is detached afterwards.
        /// </summary>
        internal WkTreeNode RemoveWorkspaceItem(string cmPath)
        {
            WriterLockInfo writerLock = AcquireWriterLock();

            try
            {
                Initialize();

                cmPath = WorkspacePath.GetCleanWorkspacePath(cmPath, "/");

                WkTreeNode wkNode = mNodeSearcher.GetNodeForPath(
                    cmPath, WorkspaceNodeSearcher.SearchPathOptions.IsCleanPath
                    | WorkspaceNodeSearcher.SearchPathOptions.IsCmPath);

                if (wkNode == null)
                {
                    string path = WorkspacePath.GetWorkspacePathFromCmPath(
                        mWkInfo.ClientPath, cmPath, Path.DirectorySeparatorChar);

                    throw new CmException("ISNOT_WK", path);
                }

                if (wkNode.Parent == null)
                {
                    CmAssert.AssertTrue(wkNode == mRootNode);

                    mRootNode = null;

                    mNodeSearcher.UpdateRootNode(null);

                    mItemFinder.Invalidate();

                    return null;
                }

                mItemFinder.RemoveNode(wkNode);

                WorkspaceNodeOperations.RemoveChild(wkNode.Parent, wkNode.Name);

                return wkNode;
            }
            finally
            {
                ReleaseWriterLock(ref writerLock);
            }
        }

        /// <summary>
        /// Accepts only an edit that keeps the xlink's writable flag, relative repository and
        /// server, repository spec and root, and each kind of mismatch raises its own error, the
        /// root one as a CmClientException. The new xlink inherits the old GUID, the node's
        /// repository and revision are updated, and the item finder is invalidated afterwards.
        /// </summary>
        internal void EditXlink(string path, RevisionInfo coRevInfo, ClientXlink newXlink)
        {
            WriterLockInfo writerLock = AcquireWriterLock();

            try
            {
                Initialize();

                WkTreeNode wkNode = mNodeSearcher.GetNodeForPath(
                    path, WorkspaceNodeSearcher.SearchPathOptions.IsCleanPath);

                if (!XlinkNode.IsXlinkWkNode(wkNode))
                    throw new CmException("CANNOT_EDIT_XLINK", path);

                XlinkNode xlinkNode = wkNode as XlinkNode;

                if (!IsSameXlinkType(xlinkNode.Xlink, newXlink))
                    throw new CmException("CANNOT_EDIT_XLINK_TYPE");

                if (IsXlinkEditingRepository(xlinkNode.Xlink, newXlink))
                    throw new CmException("CANNOT_EDIT_XLINK_REPOSITORY");

                if (!IsSameXlinkRoot(xlinkNode.Xlink, newXlink))
                    throw new CmClientException("CANNOT_EDIT_XLINK_ROOT");

                CheckXlinkRoot(newXlink);

                newXlink.GUID = xlinkNode.Xlink.GUID;

                WkTreeNode.Update.UpdateRepSpecAndRevisionInfo(
                    xlinkNode, newXlink.RepSpec, coRevInfo);

                XlinkNode.Update.UpdateXlink(xlinkNode, newXlink);

                mItemFinder.Invalidate();
            }
            finally
            {
                ReleaseWriterLock(ref writerLock);
            }
        }

        /// <summary>
        /// Changes only the xlink's changeset number and GUID; the node's own revision is left
        /// alone and the item finder is not invalidated.
        /// </summary>
        internal void EditXlinkChangeset(
            string cmPath, long newCsetId, Guid newChangesetGuid)
        {
            WriterLockInfo writerLock = AcquireWriterLock();

            try
            {
                Initialize();

                WkTreeNode wkNode = mNodeSearcher.GetNodeForPath(
                    cmPath, WorkspaceNodeSearcher.SearchPathOptions.IsCmPath);

                XlinkNode xlinkNode = wkNode as XlinkNode;

                if (xlinkNode == null)
                    throw new CmException("CANNOT_EDIT_XLINK", cmPath);

                XlinkNode.Update.UpdateXlinkCset(
                    xlinkNode, newCsetId, newChangesetGuid);
            }
            finally
            {
                ReleaseWriterLock(ref writerLock);
            }
        }

        /// <summary>
        /// A root of "/" needs no check; any other root is resolved through the selector solver
        /// before EditXlink applies the change.
        /// </summary>
        void CheckXlinkRoot(ClientXlink xlink)
        {
            if (xlink.Root == "/")
                return;

            SelectorSolver.TreeSolver.GetXlinkedRootRevision(xlink, null);
        }

        /// <summary>
        /// The cleaned path becomes the new node's name, and CreateNode later splits it into parent
        /// directory and item name. Any existing node at that path makes the call fail.
        /// </summary>
        internal void CreateXlink(string path, ClientXlink xlink,
            RevisionInfo revInfo, int itemFsProtection)
        {
            WriterLockInfo writerLock = AcquireWriterLock();

            try
            {
                Initialize();

                path = WorkspacePath.GetCleanWorkspacePath(path, mPathStrSeparator);

                WkTreeNode wkNode = mNodeSearcher.GetNodeForPath(
                    path, WorkspaceNodeSearcher.SearchPathOptions.IsCleanPath);

                if (wkNode != null)
                    throw new CmException("CANNOT_CREATE_XLINK", path);

                RevisionInfo finalRevInfo = TreeRevisionInfoCacheFactory.
                    Get().Add(xlink.RepSpec, revInfo);

                CreateNode(WorkspaceNodeBuilder.CreateXlinkNode(
                    xlink.RepSpec, finalRevInfo, null, path,
                    itemFsProtection, xlink));
            }
            finally
            {
                ReleaseWriterLock(ref writerLock);
            }
        }

        internal void Move(string srcCmPath, string dstCmPath)
        {
            WriterLockInfo writerLock = AcquireWriterLock();

            try
            {
                Initialize();

                DoMove(srcCmPath, dstCmPath);
            }
            finally
            {
                ReleaseWriterLock(ref writerLock);
            }
        }

        /// <summary>
        /// The parent of the added item must belong to the same repository as repInfo, which is
        /// checked by assertion. The added nodes stay in the tree, and the caller receives a
        /// recursive clone rooted at the new item.
        /// </summary>
        internal WkTreeNode CreateTreeNodes(
            RepositoryInfo repInfo, AddInfo addInfo,
            long coBrId, SEID owner)
        {
            WriterLockInfo writerLock = AcquireWriterLock();

            try
            {
                Initialize();

                string name;
                string directory = WorkspacePath.GetWorkspaceItemDirectory(
                    addInfo.Name, mWkInfo.ClientPath, out name);

                WkTreeNode parentNode = mNodeSearcher.GetNodeForPath(directory,
                    WorkspaceNodeSearcher.SearchPathOptions.None);

                CmAssert.AssertTrue(parentNode.RepSpec.EqualsToRepInfo(repInfo));

                WkTreeNode addedTree = CreateAddedTree(
                    repInfo.Id, coBrId, addInfo, name, parentNode, owner);

                return WorkspaceNodeCloner.CloneTree(addedTree, addedTree.Name);
            }
            finally
            {
                ReleaseWriterLock(ref writerLock);
            }
        }

        /// <summary>
        /// Does nothing before the first load. The stamp returned by the store becomes mTreeStamp,
        /// so IsUpToDate treats this process's own write as current and the next Initialize does
        /// not reload it. The local item id sequencer is saved along with both trees.
        /// </summary>
        internal void Save()
        {
            WriterLockInfo writerLock = AcquireWriterLock();

            try
            {
                if (!mbInitialized)
                    return;

                mTreeStamp = WorkspaceDataStore.Get().SaveWorkspaceContent(
                    mWkInfo, mWkTreeFilePath, mChgTreeFilePath,
                    WorkspaceSecureCopy.GetTmpFile(mWkInfo),
                    WorkspaceSecureCopy.GetTmpFile(mWkInfo),
                    mLoadedChangesetId, mRootNode, mRootChangesNode,
                    mLocalItemIdSequencer, true);
            }
            finally
            {
                ReleaseWriterLock(ref writerLock);
            }
        }

        /// <summary>
        /// Resets to the unloaded state so that the next Initialize rebuilds everything from disk.
        /// The root node is disposed before it is dropped, which also affects internal nodes
        /// obtained earlier through the Unsafe methods.
        /// </summary>
        internal void Clean()
        {
            mLog.DebugFormat("Clean() WkId {0}", mWkInfo.Id);

            WriterLockInfo writerLock = AcquireWriterLock();

            try
            {
                mbInitialized = false;

                if (mRootNode != null)
                    mRootNode.Dispose();

                mRootNode = null;
                mRootChangesNode = null;

                mItemFinder = null;
                mNodeSearcher = null;
                mMountPointSearcher = null;
            }
            finally
            {
                ReleaseWriterLock(ref writerLock);
            }
        }

        internal LocalItemIdSequencer GetInternalLocalItemIdSquencer()
        {
            AcquireReaderLock();

            try
            {
                Initialize();

                return mLocalItemIdSequencer;
            }
            finally
            {
                ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Depth first: each node is created and attached before its children, which then hang
        /// under it with their own names; the returned node is the top of the new subtree.
        /// </summary>
        WkTreeNode CreateAddedTree(
            RepId repId, long coBrId, AddInfo addInfo, string name,
            WkTreeNode parentNode, SEID owner)
        {
            WkTreeNode newNode = CreateAddedNode(
                repId, coBrId, addInfo, name, parentNode, owner);

            if (addInfo.Children == null || addInfo.Children.Count == 0)
                return newNode;

            foreach (AddInfo childAddInfo in addInfo.Children)
                CreateAddedTree(repId, coBrId, childAddInfo, childAddInfo.Name, 
                    newNode, owner);

            return newNode;
        }

        /// <summary>
        /// With no revision info in addInfo, a local add revision is built with a fresh id drawn
        /// from the local item id sequencer. When one is given it is kept but stamped with this
        /// repository, the checkout branch and the owner, falling back to the current user's SEID.
        /// Either way the final revision is written back into addInfo, so the caller sees what was
        /// assigned.
        /// </summary>
        WkTreeNode CreateAddedNode(
            RepId repId, long coBrId, AddInfo addInfo, string name,
            WkTreeNode parentNode, SEID owner)
        {
            RevisionInfo revInfo = addInfo.RevInfo != null ? addInfo.RevInfo :
                LocalRevisionInfoBuilder.BuildLocalAddRevisionInfo(
                    repId, coBrId, mLocalItemIdSequencer.GeItemId(),
                    addInfo.InitialRevisionType, owner);

            WkTreeNode newNode = new WkTreeNode(
                parentNode.RepSpec, revInfo, null, name,
                addInfo.ItemFSProtection, WkTreeNode.NO_FILE_INDEX);

            if (addInfo.RevInfo != null)
            {
                newNode.RevInfo.RepId = repId;
                newNode.RevInfo.BranchId = coBrId;
                newNode.RevInfo.Owner = owner != null ?
                    owner : UserInfo.Get().GetCurrentSEID();
            }

            WorkspaceNodeOperations.AddChild(parentNode, newNode);

            mItemFinder.AddNode(newNode);

            addInfo.RevInfo = newNode.RevInfo;

            return newNode;
        }

        /// <summary>
        /// The xlink type here means only its writable flag.
        /// </summary>
        bool IsSameXlinkType(ClientXlink clientXlink, ClientXlink newXlink)
        {
            return clientXlink.Writable == newXlink.Writable;
        }

        static bool IsSameXlinkRoot(ClientXlink clientXlink, ClientXlink newXlink)
        {
            return clientXlink.Root == newXlink.Root;
        }

        /// <summary>
        /// Any change of relative repository, relative server or repository spec counts as editing
        /// the repository.
        /// </summary>
        bool IsXlinkEditingRepository(ClientXlink clientXlink, ClientXlink newXlink)
        {
            if (clientXlink.RelativeRepository != newXlink.RelativeRepository)
                return true;

            if (clientXlink.RelativeServer != newXlink.RelativeServer)
                return true;

            return !clientXlink.RepSpec.Equals(newXlink.RepSpec);
        }

        /// <summary>
        /// Resolves the source parent, the source item and the destination parent by cm path, and
        /// reports a missing one through ISNOT_WK with its workspace path. An existing destination
        /// gives ITEM_EXISTS unless the move is a case-only rename inside one directory, as in
        /// /src/Foo.cs to /src/foo.cs.
        /// </summary>
        WkTreeNode DoMove(string srcCmPath, string dstCmPath)
        {
            string srcParentCmPath = CmPath.GetParentStr(srcCmPath);
            string dstParentCmPath = CmPath.GetParentStr(dstCmPath);

            string srcItemName = CmPath.GetNameStr(srcCmPath);
            string dstItemName = CmPath.GetNameStr(dstCmPath);

            WkTreeNode srcParentNode = mNodeSearcher.GetNodeForPath(
                srcParentCmPath, WorkspaceNodeSearcher.SearchPathOptions.IsCmPath);

            if (srcParentNode == null)
            {
                throw new CmException("ISNOT_WK",
                    WorkspacePath.GetWorkspacePathFromCmPath(mWkInfo.ClientPath,
                    srcParentCmPath, Path.DirectorySeparatorChar));
            }

            WkTreeNode srcNode = WorkspaceNodeOperations.GetChild(
                srcParentNode, srcItemName);

            if (srcNode == null)
            {
                throw new CmException("ISNOT_WK",
                    WorkspacePath.GetWorkspacePathFromCmPath(mWkInfo.ClientPath,
                    srcCmPath, Path.DirectorySeparatorChar));
            }

            WkTreeNode dstParentNode = mNodeSearcher.GetNodeForPath(
                dstParentCmPath, WorkspaceNodeSearcher.SearchPathOptions.IsCmPath);

            if (dstParentNode == null)
            {
                throw new CmException("ISNOT_WK",
                    WorkspacePath.GetWorkspacePathFromCmPath(mWkInfo.ClientPath,
                        dstParentCmPath, Path.DirectorySeparatorChar));
            }

            WkTreeNode dstNode = WorkspaceNodeOperations.GetChild(dstParentNode, dstItemName);

            if (dstNode != null &&
                !IsCaseSensitiveRename(srcParentNode, dstParentNode, srcItemName, dstItemName))
            {
                throw new CmException("ITEM_EXISTS", dstCmPath);
            }

            // The item finder is not updated for a move.
            WorkspaceNodeOperations.Move(srcNode, dstParentNode, dstItemName);

            return srcNode;
        }

        void DoUpdateExistingNodeRevisionAndLocalInfo(
            WkTreeNode wkNode, RevisionInfo revInfo, FileLocalInfo localInfo)
        {
            // Re-indexing is needed only when the item id changes and the finder is not
            // invalidated. The node is removed before the update, while it still carries its old
            // id, and added back afterwards under the new one.
            bool needsToBeReAdded = !mItemFinder.IsInvalidated &&
                !wkNode.RevInfo.ItemId.Equals(revInfo.ItemId);

            if (needsToBeReAdded)
                mItemFinder.RemoveNode(wkNode);

            WkTreeNode.Update.UpdateRevisionAndLocalInfo(
                wkNode,
                TreeRevisionInfoCacheFactory.Get().Add(wkNode.RepSpec, revInfo),
                localInfo);

            if (needsToBeReAdded)
                mItemFinder.AddNode(wkNode);
        }

        /// <summary>
        /// True only when both names sit under the same parent node instance and match under
        /// case-insensitive file system rules, for example Foo.cs and foo.cs.
        /// </summary>
        bool IsCaseSensitiveRename(
            WkTreeNode srcParentNode, WkTreeNode dstParentNode,
            string srcItemName, string dstItemName)
        {
            if (!Object.ReferenceEquals(srcParentNode, dstParentNode))
                return false;

            return PathHelper.IsCaseInsensitiveFsSameName(srcItemName, dstItemName);
        }

        /// <summary>
        /// Lighter counterpart of Initialize: when the tree is not loaded or is stale, it reads
        /// just the loaded changeset id from the tree file. It never sets mbInitialized or
        /// mTreeStamp, so until a full Initialize runs every call reads the file again.
        /// </summary>
        void InitializeLoadedChangesetId()
        {
            if (mbInitialized && IsUpToDate())
                return;

            mLog.DebugFormat(
                "InitializeLoadedChangesetId - Going to load changeset for workspace {0}",
                mWkInfo.Id);

            int iStartTime = Environment.TickCount;

            WriterLockInfo writerLockInfo = AcquireWriterLock();

            try
            {
                // When the writer lock came from an upgrade, the state is checked again so that a
                // load finished by another thread in the meantime is not repeated.
                if (writerLockInfo.IsUpgradedReaderLock &&
                   mbInitialized && IsUpToDate())
                    return;

                // A loaded workspace whose tree file has vanished stays in memory while its
                // workspace file still exists; without that file it is cleaned and reported as
                // missing.
                if (mbInitialized && !File.Exists(mWkTreeFilePath))
                {
                    if (WorkspaceDataStore.Get().ExistWorkspaceFile(mWkInfo))
                    {
                        // this is most likely the move/rename case. The
                        // initialization has already been done from a
                        // previous access (resulting in mbInitialized TRUE).
                        // The tree file is removed on this step, with a 
                        // destination tree file being created after. Returning
                        // to leave the workspace tree data in the cache
                        return;
                    }

                    Clean();

                    throw new CmException("WK_DOESNT_EXIST", mWkInfo.ClientPath);
                }

                mLoadedChangesetId = WorkspaceDataStore.Get().GetLoadedChangesetId(
                    mWkInfo, mWkTreeFilePath);
            }
            finally
            {
                ReleaseWriterLock(ref writerLockInfo);

                mLog.DebugFormat(
                    "InitializeLoadedChangesetId {0} ms. WkId {1}",
                    Environment.TickCount - iStartTime, mWkInfo.Id);
            }
        }

        /// <summary>
        /// Builds the tree on first use and rebuilds it whenever the tree file's stamp differs from
        /// mTreeStamp, for example after another process has rewritten the file. The fast check
        /// runs under whatever lock the caller holds, and loading needs the writer lock, upgraded
        /// from the caller's reader lock when there is one.
        /// </summary>
        void Initialize()
        {
            if (mbInitialized && IsUpToDate())
                return;

            WriterLockInfo writerLockInfo = AcquireWriterLock();

            try
            {
                // Same re-check as in InitializeLoadedChangesetId, so a tree another thread loaded
                // during the upgrade is kept as it is.
                if (writerLockInfo.IsUpgradedReaderLock &&
                   mbInitialized && IsUpToDate())
                    return;

                if (mbInitialized && !File.Exists(mWkTreeFilePath))
                {
                    if (WorkspaceDataStore.Get().ExistWorkspaceFile(mWkInfo))
                    {
                        // this is most likely the move/rename case. The
                        // initialization has already been done from a
                        // previous access (resulting in mbInitialized TRUE).
                        // The tree file is removed on this step, with a 
                        // destination tree file being created after. Returning
                        // to leave the workspace tree data in the cache
                        return;
                    }

                    Clean();

                    throw new CmException("WK_DOESNT_EXIST", mWkInfo.ClientPath);
                }

                mLog.Debug("Initialize - Going to load tree");

                // The separator is derived from the client path before loading, because the
                // searchers built during the load take it.
                mPathSeparator = WorkspacePath.GetDirectorySeparator(mWkInfo.ClientPath);
                mPathStrSeparator = mPathSeparator.ToString();

                // A workspace without its workspace file is refused before any tree is built.
                if (!WorkspaceDataStore.Get().ExistWorkspaceFile(mWkInfo))
                {
                    throw new CmException("WK_DOESNT_EXIST", mWkInfo.ClientPath);
                }

                BuildTree();

                mLog.DebugFormat("Initialize - tree timestamp is {0}",
                    mTreeStamp.ToString());
            }
            finally
            {
                ReleaseWriterLock(ref writerLockInfo);
            }
        }

        /// <summary>
        /// A null stamp, which is the state before any load or save, always counts as stale.
        /// </summary>
        bool IsUpToDate()
        {
            if (mTreeStamp == null)
                return false;

            return mTreeStamp.Equals(new FileStamp(mWkTreeFilePath));
        }

        /// <summary>
        /// The stamp is taken before the content is read, so a write landing during the read leaves
        /// a stamp older than the file and the next IsUpToDate check triggers a reload. No content,
        /// or content without a workspace tree, leads to a fresh tree from the selector.
        /// </summary>
        void BuildTree()
        {
            FileStamp lastStamp = new FileStamp(mWkTreeFilePath);

            WorkspaceContent content = WorkspaceDataStore.Get().GetWorkspaceContent(
                mWkInfo, mWkTreeFilePath, mChgTreeFilePath, 
                mLocalItemIdSequencer, TreeRevisionInfoCacheFactory.Get());

            if (content == null || content.WkTree == null)
            {
                BuildEmptyTree();
                return;
            }

            BuildTreeFromContent(content, lastStamp);
        }

        /// <summary>
        /// Adopts the loaded root, changes tree and changeset and rebuilds the helpers over the new
        /// root. The tree is marked initialized, with the stamp taken before reading, only after
        /// that.
        /// </summary>
        void BuildTreeFromContent(WorkspaceContent content, FileStamp lastStamp)
        {
            int iStartTime = Environment.TickCount;

            mLog.DebugFormat("BuildTree for workspace {0}", mWkInfo.Id);

            try
            {
                mRootNode = content.WkTree;
                mLoadedChangesetId = content.LoadedChangesetId;
                mRootChangesNode = content.ChgTree;

                BuildWorkspaceSearchersBasedOnRootNode(mRootNode);
                
                mbInitialized = true;

                mTreeStamp = lastStamp;
            }
            finally
            {
                mLog.DebugFormat("BuildTree {0} ms. WkId {1}",
                    Environment.TickCount - iStartTime, mWkInfo.Id);
            }
        }

        /// <summary>
        /// The helpers are first built over a null root; SecureTreeCreation then rebuilds them over
        /// the new root.
        /// </summary>
        void BuildEmptyTree()
        {
            BuildWorkspaceSearchersBasedOnRootNode(null);

            SecureTreeCreation();
        }

        /// <summary>
        /// Roots the workspace at the changeset-zero tree of its selector and takes that root's
        /// changeset as loaded. It saves at once, so the tree file is written and mTreeStamp comes
        /// from that write.
        /// </summary>
        void SecureTreeCreation()
        {
            mRootNode = SelectorHandler.Get().GetCsetZeroRootForSelector(
                SelectorHandler.Get().GetSelector(mWkInfo, true));

            mLoadedChangesetId = mRootNode.RevInfo.Changeset;

            BuildWorkspaceSearchersBasedOnRootNode(mRootNode);

            mbInitialized = true;

            Save();
        }

        /// <summary>
        /// The order matters: the mount-point searcher wraps the node searcher, and the item finder
        /// uses both.
        /// </summary>
        void BuildWorkspaceSearchersBasedOnRootNode(WkTreeNode rootNode)
        {
            mNodeSearcher = new WorkspaceNodeSearcher(mWkInfo, rootNode, mPathStrSeparator);

            mMountPointSearcher = new WorkspaceMountPointSearcher(mNodeSearcher);

            mItemFinder = new WorkspaceTreeItemFinder(mNodeSearcher, mMountPointSearcher);
        }

        /// <summary>
        /// newNode.Name holds a full workspace path on entry and is cut down to the item name here.
        /// A path equal to the client path makes the node the new root; otherwise the parent
        /// directory must already be in the tree or ISNOT_WK is thrown. Either way the node is
        /// registered in the item finder. Example: c:\wk\src\a.cs becomes a.cs under the node for
        /// c:\wk\src.
        /// </summary>
        WkTreeNode CreateNode(WkTreeNode newNode)
        {
            string path = newNode.Name;
            string name;
            string directory = WorkspacePath.GetWorkspaceItemDirectory(
                path, mWkInfo.ClientPath, out name);

            WkTreeNode.Raw.SetName(newNode, name);

            if (PathHelper.IsSamePath(path, mWkInfo.ClientPath))
            {
                mRootNode = newNode;
                mNodeSearcher.UpdateRootNode(newNode);
                mItemFinder.AddNode(newNode);
                return newNode;
            }

            WkTreeNode parentWkNode = mNodeSearcher.GetNodeForPath(
                directory, WorkspaceNodeSearcher.SearchPathOptions.None);

            if (parentWkNode == null)
                throw new CmException("ISNOT_WK", directory);

            WorkspaceNodeOperations.AddChild(parentWkNode, newNode);

            mItemFinder.AddNode(newNode);

            return newNode;
        }

        /// <summary>
        /// Compares exact runtime types, so a plain node and an xlink node never match.
        /// </summary>
        bool IsSameNodeType(
            WkTreeNode wkNode, WkTreeNode newNode)
        {
            return wkNode.GetType() == newNode.GetType();
        }

        /// <summary>
        /// Children move to the new node first. Replacing the root swaps the searcher's root and
        /// invalidates the whole finder; any other node is swapped inside its parent, with finder
        /// entries removed before and added after the swap.
        /// </summary>
        void ReplaceNode(WkTreeNode wkNode, WkTreeNode newNode)
        {
            WorkspaceNodeOperations.MoveChildren(wkNode, newNode);

            if (wkNode == mRootNode)
            {
                mRootNode = newNode;
                mNodeSearcher.UpdateRootNode(mRootNode);
                mItemFinder.Invalidate();
                return;
            }

            mItemFinder.RemoveNode(wkNode);
            
            WorkspaceNodeOperations.ReplaceChild(wkNode, newNode);

            mItemFinder.AddNode(newNode);
        }

        /// <summary>
        /// Returns the xlink of the node itself or of its nearest xlink ancestor; null for a null
        /// node or when none is found.
        /// </summary>
        ClientXlink GetXlinkForNode(WkTreeNode node)
        {
            // search parents recursively to check if the path belongs to xlink
            for (;node != null; node = node.Parent)
            {
                if (XlinkNode.IsXlinkWkNode(node))
                    return ((XlinkNode)node).Xlink;
            }

            // no xlink found
            return null;
        }

        /// <summary>
        /// On case-insensitive file systems the path is rebuilt from the node's stored names, so a
        /// request for c:\wk\SRC returns a clone named as the tree holds it, while elsewhere the
        /// caller's clean path is used. The recursion value picks a full subtree clone, the node
        /// with its direct children only, or the node alone, which is also the default for any
        /// other value.
        /// </summary>
        WkTreeNode CloneWorkspaceTreeNode(
            WkTreeNode node, string cleanPath, WorkspaceTreeRecursion recursion)
        {
            if (node == null)
                return null;
            
            string nodePath = cleanPath;

            if (PathHelper.IsCaseInsensitiveFs())
                nodePath = WorkspaceNodeOperations.GetPath(node, mWkInfo.ClientPath, mPathSeparator);

            switch (recursion)
            {
            case WorkspaceTreeRecursion.All:
                return WorkspaceNodeCloner.CloneTree(node, nodePath);

            case WorkspaceTreeRecursion.OnlyChildren:
                return WorkspaceNodeCloner.
                    GetClonedNodeWithFirstLevelChildren(node, nodePath);
            case WorkspaceTreeRecursion.None:
            default:
                return WorkspaceNodeCloner.CloneNode(node, nodePath);
            }
        }

        /// <summary>
        /// Private; instances come from Build, and nothing is read from disk until the first
        /// Initialize.
        /// </summary>
        WorkspaceTree(
        WorkspaceInfo wkInfo, string wkTreeFilePath, string chgTreeFilePath)
        {
            mWkInfo = wkInfo;
            mWkTreeFilePath = wkTreeFilePath;
            mChgTreeFilePath = chgTreeFilePath;
        }

        /// <summary>
        /// The tree file is plastic.wktree and the changes file plastic.changes, both obtained
        /// through WorkspaceConfigFile for this workspace.
        /// </summary>
        internal static WorkspaceTree Build(WorkspaceInfo wkInfo)
        {
            return new WorkspaceTree(
                wkInfo,
                WorkspaceConfigFile.InitWkConfigFile(wkInfo, "plastic.wktree"),
                WorkspaceConfigFile.GetWkConfigFile(wkInfo, "plastic.changes"));
        }

        static readonly ILog mLog = LogManager.GetLogger("WorkspaceTree");

        /// <summary>
        /// Root of the loaded tree; null before loading, after Clean, or after RemoveWorkspaceItem
        /// removes the root.
        /// </summary>
        WkTreeNode mRootNode;
        TreeChangedNode mRootChangesNode;
        readonly WorkspaceInfo mWkInfo;
        readonly string mWkTreeFilePath;
        readonly string mChgTreeFilePath;
        char mPathSeparator;
        string mPathStrSeparator;

        /// <summary>
        /// Set only once a tree has been loaded or created, and cleared by Clean; together with
        /// mTreeStamp it decides whether Initialize rebuilds.
        /// </summary>
        bool mbInitialized = false;
        /// <summary>
        /// -1 until loaded; may hold GAME_UI_WORKSPACE_LOADED_CHANGESET.
        /// </summary>
        long mLoadedChangesetId = -1;

        WorkspaceTreeItemFinder mItemFinder = null;
        /// <summary>
        /// Passed to the data store on load and save; CreateAddedNode draws new local item ids from
        /// it.
        /// </summary>
        readonly LocalItemIdSequencer mLocalItemIdSequencer = new LocalItemIdSequencer();
        WorkspaceNodeSearcher mNodeSearcher = null;
        WorkspaceMountPointSearcher mMountPointSearcher = null;
        /// <summary>
        /// Stamp of the tree file as of the last load or save, compared by IsUpToDate.
        /// </summary>
        FileStamp mTreeStamp = null;

        /// <summary>
        /// Guards all of the state above; the Unsafe methods rely on their callers holding it.
        /// </summary>
        PlasticReaderWriterLock mLock = new PlasticReaderWriterLock();
    }
}
