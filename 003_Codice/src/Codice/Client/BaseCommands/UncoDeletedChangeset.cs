/*
 * Two helpers that the undo-checkout command uses to choose which revision to restore.
 * UncoDeletedChangeset keeps a per-repository cache of changeset ids marked as present or missing
 * on the server. FillGameUiHeadTree walks the head tree of the root mount and of every xlinked
 * mount breadth-first, and records the head revision of each item under its mount id.
 * GetRevisionToDownload then answers from those records, so it returns null until
 * FillGameUiHeadTree has run for the workspace. UncoIncomingChangesFileConflict loads the stored
 * incoming-changes file conflicts on its first query and returns the source-side revision that
 * matches a mount and item id.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Common;
using Codice.Client.Common.GameUI;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands
{
    public class UncoDeletedChangeset : UndoCheckoutCmdImpl.IDeletedChangeset
    {
        /// <summary>
        /// Cache of changeset id to "deleted" flag, kept per repository: true means the server
        /// returned no changeset info, false means the changeset is known to exist. The comparer
        /// lets specs with the same name and a case-insensitively equal server share one entry.
        /// </summary>
        readonly Dictionary<RepositorySpec, Dictionary<long, bool>> mDeletedChangesetsInfoByRep =
            new Dictionary<RepositorySpec, Dictionary<long, bool>>(new RepositorySpecEqualityComparer());

        /// <summary>
        /// Head revision of each item id, grouped by mount; only FillGameUiHeadTree fills it.
        /// </summary>
        readonly Dictionary<MountPointId, Dictionary<long, RevisionInfo>> mHeadRevisionsByMount =
            new Dictionary<MountPointId, Dictionary<long, RevisionInfo>>();

        readonly IItemHandlerProvider mItemHandlerProvider;
        readonly IRepositorySpecResolver mRepositorySpecResolver;
        readonly IGameUiHeadLoader mGameUiHeadLoader;

        public UncoDeletedChangeset(
            IItemHandlerProvider itemHandlerProvider,
            IRepositorySpecResolver repositorySpecResolver,
            IGameUiHeadLoader gameUiHeadLoader)
        {
            mItemHandlerProvider = itemHandlerProvider;
            mRepositorySpecResolver = repositorySpecResolver;
            mGameUiHeadLoader = gameUiHeadLoader;
        }

        bool UndoCheckoutCmdImpl.IDeletedChangeset.IsDeletedChangeset(
            RepositorySpec repSpec,
            long csetId)
        {
            // Changeset 0 is answered as not deleted without touching the cache or the server.
            if (csetId == 0)
                return false;

            var deletedChangesetsInfo = GetDeletedChangesetsInfo(
                repSpec, mDeletedChangesetsInfoByRep);

            bool isDeleted;
            // Both outcomes are cached, so each changeset id reaches the server at most once per
            // repository for the life of this instance.
            if (deletedChangesetsInfo.TryGetValue(csetId, out isDeleted))
                return isDeleted;

            // Cache miss: the repository id is resolved from the spec, and the changeset is then
            // looked up on that spec's server.
            RepositoryInfo repInfo = mRepositorySpecResolver.GetRepInfo(repSpec);

            var csetInfo = mItemHandlerProvider
                .GetItemHandler(repSpec.Server)
                .GetChangesetInfo(repInfo.Id, csetId);

            // A null changeset info is taken as "deleted", and that answer is cached.
            if (csetInfo == null)
            {
                deletedChangesetsInfo.Add(csetId, true);
                return true;
            }

            deletedChangesetsInfo.Add(csetId, false);

            // The parent is recorded as existing as well, through the indexer so that an already
            // cached parent is overwritten instead of making Add throw. Example: querying 12 with
            // parent 11 caches 12 → false and 11 → false, so a later query for 11 needs no server
            // call.
            deletedChangesetsInfo[csetInfo.ParentId] = false;

            return false;
        }

        RevisionInfo UndoCheckoutCmdImpl.IDeletedChangeset.GetRevisionToDownload(
            MountPointId mountId,
            RepositorySpec repSpec,
            long itemId)
        {
            Dictionary<long, RevisionInfo> revInfos;
            // Returns null when the mount was never seen in the head tree, which is also the case
            // when FillGameUiHeadTree has not been called.
            if (!mHeadRevisionsByMount.TryGetValue(mountId, out revInfos))
                return null;

            RevisionInfo revInfo;
            if (revInfos.TryGetValue(itemId, out revInfo))
                return revInfo;

            return null;
        }

        void UndoCheckoutCmdImpl.IDeletedChangeset.FillGameUiHeadTree(
            WorkspaceInfo wkInfo)
        {
            GameUITreeContent gameUiTree = mGameUiHeadLoader.GetHead(wkInfo);

            // The root repository of the head tree keys the cache that its changeset is written
            // to.
            RepositorySpec repSpec = gameUiTree.RootRepInfo.GetRepSpec();

            Dictionary<long, bool> deletedChangesetsInfo = GetDeletedChangesetsInfo(
                repSpec, mDeletedChangesetsInfoByRep);

            // The head changeset is marked as existing, so IsDeletedChangeset never asks the
            // server about it.
            deletedChangesetsInfo[gameUiTree.ChangesetId] = false;

            MountPoint rootMount = new MountPoint(MountPointId.WORKSPACE_ROOT, repSpec);

            // Queue of mounts still to walk; FillTreeInfo adds one entry for each xlink that it
            // meets, and that entry carries the xlink's own repository and mount id.
            Queue<PendingMountTree> pendingMounts = new Queue<PendingMountTree>();
            pendingMounts.Enqueue(new PendingMountTree(rootMount, gameUiTree.Tree));

            while (pendingMounts.Count > 0)
            {
                PendingMountTree pendingMount = pendingMounts.Dequeue();
                FillTreeInfo(
                    pendingMount.Mount, pendingMount.Tree, pendingMounts,
                    mDeletedChangesetsInfoByRep, mHeadRevisionsByMount);
            }
        }

        /// <summary>
        /// Walks one mount's tree breadth-first and records each node's head revision under that
        /// mount. Xlink children are queued as new mounts and are not descended into here, so every
        /// revision is filed under the mount that owns it.
        /// </summary>
        static void FillTreeInfo(
            MountPoint mount,
            TreeNode tree,
            Queue<PendingMountTree> pendingMounts,
            Dictionary<RepositorySpec, Dictionary<long, bool>> deletedChangesetsInfoByRep,
            Dictionary<MountPointId, Dictionary<long, RevisionInfo>> headRevisionsByMount)
        {
            Dictionary<long, bool> deletedChangesetsInfo = GetDeletedChangesetsInfo(
                mount.RepSpec, deletedChangesetsInfoByRep);

            Dictionary<long, RevisionInfo> headRevisions;
            // The mount's revision map is created on its first visit and reused if the same mount
            // id is visited again.
            if (!headRevisionsByMount.TryGetValue(mount.Id, out headRevisions))
            {
                headRevisions = new Dictionary<long, RevisionInfo>();
                headRevisionsByMount.Add(mount.Id, headRevisions);
            }

            // The subtree root is recorded before its children; a tree without children stops
            // here.
            AddHeadRevision(tree.RevInfo, deletedChangesetsInfo, headRevisions);

            if (!tree.HasChildren)
                return;

            Queue<TreeNode> pendingTrees = new Queue<TreeNode>();
            pendingTrees.Enqueue(tree);

            while (pendingTrees.Count > 0)
            {
                TreeNode currentTree = pendingTrees.Dequeue();
                foreach (TreeNode child in currentTree.Children)
                {
                    if (XlinkTreeNode.IsXlinkNode(child))
                    {
                        Xlink xlink = XlinkTreeNode.GetXlink(child);
                        // The child mount id is derived from the xlink GUID and the current mount
                        // id, so the same xlink nested under different mounts gets a different id.
                        MountPoint childMount = new MountPoint(
                            MountPointId.BuildForXlink(xlink.GUID, mount.Id), xlink.RepSpec);
                        pendingMounts.Enqueue(new PendingMountTree(childMount, child));
                        continue;
                    }

                    AddHeadRevision(child.RevInfo, deletedChangesetsInfo, headRevisions);

                    if (!child.HasChildren)
                        continue;

                    pendingTrees.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Adds one revision to the head map and marks its changeset as existing. A null revision
        /// is ignored. Each item id is expected only once per mount, because Add throws on a
        /// repeated key.
        /// </summary>
        static void AddHeadRevision(
            RevisionInfo revInfo,
            Dictionary<long, bool> isDeletedByCsetId,
            Dictionary<long, RevisionInfo> headRevisions
            )
        {
            if (revInfo == null)
                return;

            headRevisions.Add(revInfo.ItemId, revInfo);

            // An existing entry is left unchanged, so a changeset that is already cached as
            // deleted stays marked as deleted.
            if (isDeletedByCsetId.ContainsKey(revInfo.Changeset))
                return;

            isDeletedByCsetId[revInfo.Changeset] = false;
        }

        /// <summary>
        /// Returns the repository's cache, creating and registering an empty one on first use.
        /// </summary>
        static Dictionary<long, bool> GetDeletedChangesetsInfo(
            RepositorySpec repSpec,
            Dictionary<RepositorySpec, Dictionary<long, bool>> deletedChangesetsInfoByRep)
        {
            Dictionary<long, bool> deletedChangesetsInfo;
            if (deletedChangesetsInfoByRep.TryGetValue(repSpec, out deletedChangesetsInfo))
                return deletedChangesetsInfo;

            deletedChangesetsInfo = new Dictionary<long, bool>();
            deletedChangesetsInfoByRep.Add(repSpec, deletedChangesetsInfo);
            return deletedChangesetsInfo;
        }

        /// <summary>
        /// Two specs are equal when they are the same reference, or when their names match exactly
        /// and their servers match ignoring case. The hash uses only the name, so any two specs
        /// that this comparer considers equal hash alike.
        /// </summary>
        class RepositorySpecEqualityComparer : IEqualityComparer<RepositorySpec>
        {
            bool IEqualityComparer<RepositorySpec>.Equals(RepositorySpec x, RepositorySpec y)
            {
                if (ReferenceEquals(x, y))
                    return true;

                if (x == null || y == null)
                    return false;

                if (x.Name != y.Name)
                    return false;

                return StringComparer.OrdinalIgnoreCase.Equals(x.Server, y.Server);
            }

            int IEqualityComparer<RepositorySpec>.GetHashCode(RepositorySpec obj)
            {
                return obj.Name.GetHashCode();
            }
        }

        /// <summary>
        /// Pairs a mount with the subtree that still has to be walked under it.
        /// </summary>
        class PendingMountTree
        {
            internal readonly MountPoint Mount;
            internal readonly TreeNode Tree;

            internal PendingMountTree(MountPoint mount, TreeNode tree)
            {
                Mount = mount;
                Tree = tree;
            }
        }

        /// <summary>
        /// Default loader, which delegates to TreeLoader.GetHeadTree for the workspace.
        /// </summary>
        public class GameUiHeadLoader : IGameUiHeadLoader
        {
            GameUITreeContent IGameUiHeadLoader.GetHead(WorkspaceInfo wkInfo)
            {
                return Codice.Client.GameUI.Trees.TreeLoader.GetHeadTree(wkInfo);
            }
        }

        /// <summary>
        /// Source of the head tree that UncoDeletedChangeset walks; the constructor takes it, so a
        /// different loader can be supplied.
        /// </summary>
        public interface IGameUiHeadLoader
        {
            GameUITreeContent GetHead(WorkspaceInfo wkInfo);
        }
    }

    /// <summary>
    /// Looks up the revision recorded on the source side of a stored incoming-changes file conflict
    /// for a given item.
    /// </summary>
    internal class UncoIncomingChangesFileConflict :
        UndoCheckoutCmdImpl.IIncomingChangesFileConflict
    {
        internal UncoIncomingChangesFileConflict(
            WorkspaceInfo wkInfo)
        {
            mWkInfo = wkInfo;
        }

        bool UndoCheckoutCmdImpl.IIncomingChangesFileConflict.TryGetHeadRevisionForItem(
            MountPointId mountId,
            long itemId,
            out RevisionInfo revInfo)
        {
            // The conflicts are loaded on the first query only; later queries on this instance
            // reuse that list.
            if (mConflictsPerMount == null)
            {
                mConflictsPerMount =
                    Codice.CM.WorkspaceServer.DataStore.IncomingChanges.
                        StoreIncomingChanges.FileConflicts.Load(
                            mWkInfo,
                            new Codice.CM.WorkspaceServer.DataStore.IncomingChanges.
                                StoreIncomingChanges.FileConflicts.RetrieveRevisionInfos(),
                            CmConnection.Get().GetWorkspaceTreeHandler());
            }

            revInfo = FindRevisionForItem(
                mountId,
                itemId,
                mConflictsPerMount);

            // The out value is null and the result false when no conflict matches.
            return revInfo != null;
        }

        /// <summary>
        /// Linear scan that returns the first match in list order. Only entries for the requested
        /// mount are checked, because item ids are compared within a mount, and conflicts that lack
        /// a source diff or a source revision are skipped.
        /// </summary>
        static RevisionInfo FindRevisionForItem(
            MountPointId mountId,
            long itemId,
            List<FileConflictsPerMount> conflictsPerMount)

        {
            if (conflictsPerMount.Count == 0)
                return null;

            foreach (FileConflictsPerMount conflict in conflictsPerMount)
            {
                if (!conflict.MountId.Equals(mountId))
                    continue;

                foreach (FileConflict fileConflict in conflict.FileConflicts)
                {
                    if (fileConflict.SrcDiff == null)
                        continue;

                    if (fileConflict.SrcDiff.RevInfo == null)
                        continue;

                    if (fileConflict.SrcDiff.RevInfo.ItemId == itemId)
                        return fileConflict.SrcDiff.RevInfo;
                }
            }

            return null;
        }

        List<FileConflictsPerMount> mConflictsPerMount;
        WorkspaceInfo mWkInfo;
    }
}
