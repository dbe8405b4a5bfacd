/*
 * Applies the changes of a P4 changelist to the tree being imported, extending the base
 * ChangeApplier with copies and directory moves. ApplyChange dispatches modified, deleted, copied
 * and renamed changes. Where the target path and item allow, a copy is plugged in as an existing
 * revision from mRevsCache; otherwise it falls back to a modified or added item whose content is
 * uploaded. Missing parents of a plugged copy are taken from the tree of the changeset that the
 * source changelist was pulled into, which is found through P4 history and mSyncStorage. After
 * each rename, HandleRenamedParentMove checks whether most of a directory moved into a newly added
 * one, and if so rewrites the changed-node tree and mServerTree as a single directory move.
 */
using System.Collections.Generic;
using Codice.Client.BaseCommands.Import;
using static Codice.Client.BaseCommands.Import.Commit;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.Common;
using Codice.Client.Common.Tree;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Foreign.P4;
using Codice.Foreign.P4.Tasks.CommandLine;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync
{
    public class P4ChangeApplier : ChangeApplier
    {
        /// <summary>
        /// revsCache is keyed by revision id and read for copied revisions; pathComparison governs
        /// every depot path comparison made here.
        /// </summary>
        public P4ChangeApplier(
            ImportTreeOperations treeOps,
            ServerTree serverTree,
            TreeLoader treeLoader,
            Dictionary<long, RevisionInfo> revsCache,
            string p4MainBranch,
            string p4BranchesFolder,
            System.StringComparison pathComparison,
            P4Params p4Params,
            SyncStorage syncStorage)
                : base(treeOps, serverTree, treeLoader)
        {
            mRevsCache = revsCache;
            mP4MainBranch = p4MainBranch;
            mP4BranchesFolder = p4BranchesFolder;
            mPathComparison = pathComparison;
            mP4Params = p4Params;
            mSyncStorage = syncStorage;
        }

        /// <summary>
        /// Changes of any other type are ignored. The parent-move check runs only when ApplyRenamed
        /// reports success, with both paths passed through GetPath.
        /// </summary>
        protected override void ApplyChange(Change change)
        {
            if (change is ModifiedContent)
            {
                ApplyModified(change as ModifiedContent);
                return;
            }

            if (change is Deleted)
            {
                ApplyDeleted(change as Deleted);
                return;
            }

            if (change is P4Commit.Copied)
            {
                ApplyCopied(change as P4Commit.Copied);
                return;
            }

            Renamed rnd = change as Renamed;

            if (rnd == null)
                return;

            if (!ApplyRenamed(rnd))
                return;

            HandleRenamedParentMove(GetPath(rnd.SrcPath), GetPath(rnd.DstPath));
        }

        protected override void ApplyModified(ModifiedContent m)
        {
            // The path is rewritten in place before the lookup, so the rest of the handling sees
            // the converted path.
            m.Path = GetPath(m.Path);
            TreeNode currentNode = mServerTree.Find(m.Path);

            // When ProcessModifiedBasedOnLoaded reports that it handled the change, the normal
            // checkout is skipped.
            if (ProcessModifiedBasedOnLoaded(m, currentNode))
                return;

            ProcessNormalCheckout(m);
        }

        protected override void ApplyAdded(ModifiedContent m)
        {
            ProcessNormalAdd(m);
        }

        /// <summary>
        /// Chooses among four outcomes. An unknown revision, or a path holding a different item,
        /// becomes a modification. A missing path whose item is already loaded elsewhere becomes a
        /// new added item. Otherwise the revision is copied in after its parents are created, or it
        /// replaces the node at the path.
        /// </summary>
        void ApplyCopied(P4Commit.Copied copied)
        {
            copied.Path = GetPath(copied.Path);
            TreeNode currentNode = mServerTree.Find(copied.Path);

            if (!mRevsCache.TryGetValue(copied.RevId, out RevisionInfo copiedRevInfo))
            {
                mLog.WarnFormat(
                    "The revision to plug (revId: {0}, path: {1}) doesn't exist.",
                    copied.RevId, copied.Path);

                ApplyModified(ConvertCopiedToModifiedContent(copied));
                return;
            }

            if (currentNode != null && !currentNode.ItemId.Equals(copiedRevInfo.ItemId))
            {
                mLog.WarnFormat(
                    "The item to plug (itemId: {0}, path: {1}) doesn't " +
                    "match with the loaded one (itemId: {2}), " +
                    "so just reuse it.",
                    copiedRevInfo.ItemId, copied.Path, currentNode.ItemId);

                ApplyModified(ConvertCopiedToModifiedContent(copied));
                return;
            }

            if (currentNode == null && mServerTree.IsItemLoaded(copiedRevInfo.ItemId))
            {
                mLog.WarnFormat(
                    "The item to plug (itemId: {0}, path: {1}) was already " +
                    "loaded. A new item is added.",
                    copiedRevInfo.ItemId, copied.Path);

                ApplyAdded(ConvertCopiedToModifiedContent(copied));
                return;
            }

            if (currentNode == null)
            {
                AddMissingCopiedParents(
                    copied.Path, copiedRevInfo, copied.P4SourceRevisionSpec);

                mTreeOps.Copy(copied.Path, copiedRevInfo, copied.Chmod);
            }
            else
                mTreeOps.Replace(copied.Path, copiedRevInfo, copied.Chmod);

            // The server tree is updated in both the copy and replace cases, and the change is
            // counted once.
            mServerTree.Copy(copied.Path, copiedRevInfo, copied.Chmod);
            mChangesToApply++;
        }

        /// <summary>
        /// A null or empty base result becomes an empty string; any other value passes through.
        /// </summary>
        protected override string GetPathForMissingParents(Change change)
        {
            string path = base.GetPathForMissingParents(change);

            if (!string.IsNullOrEmpty(path))
                return path;

            return string.Empty;
        }

        /// <summary>
        /// Tries to plug the missing parent directories as the same items they are in the source
        /// changeset, and adds new directories instead when any step fails. The source depot path
        /// must sit at the same relative path in a known branch, and its revision must resolve to a
        /// changelist that was pulled into a changeset. That changeset's tree must load and must
        /// hold the copied item at the copied path. Each failure is logged with its reason.
        /// </summary>
        void AddMissingCopiedParents(
            string copiedPath,
            RevisionInfo copiedRevInfo,
            P4RevisionSpec p4SourceRevisionSpec)
        {
            List<string> pathsToAdd = GetParentsToAdd(copiedPath);

            if (pathsToAdd.Count == 0)
                return;

            if (!IsSameSourcePath(
                    copiedPath, p4SourceRevisionSpec.DepotPath,
                    mP4MainBranch, mP4BranchesFolder, mPathComparison))
            {
                mLog.InfoFormat(
                    "The parents of the item to plug (revId: {0}, path: {1}) " +
                    "cannot be plug and they will be added. " +
                    "Because the source path '{2}' is not valid.",
                    copiedRevInfo.Id, copiedPath, p4SourceRevisionSpec.DepotPath);

                AddMissingParents(pathsToAdd);
                return;
            }

            if (!TryGetChangelistIdFromP4Revision(
                    p4SourceRevisionSpec, mPathComparison, mP4Params, out int changelistId))
            {
                mLog.InfoFormat(
                    "The parents of the item to plug (revId: {0}, path: {1}) " +
                    "cannot be plug and they will be added. " +
                    "Because the changelist for '{2}#{3}' cannot be found.",
                    copiedRevInfo.Id, copiedPath, p4SourceRevisionSpec.DepotPath,
                    p4SourceRevisionSpec.Rev);

                AddMissingParents(pathsToAdd);
                return;
            }

            // A value of -1 means the changelist has no changeset mapping.
            long changesetId = mSyncStorage.GetChangesetMapping(changelistId.ToString());

            if (changesetId == -1)
            {
                mLog.InfoFormat(
                    "The parents of the item to plug (revId: {0}, path: {1}) " +
                    "cannot be plug and they will be added. " +
                    "Because the changelist {2} is not pulled.",
                    copiedRevInfo.Id, copiedPath, changelistId);

                AddMissingParents(pathsToAdd);
                return;
            }

            TreeNode sourceTree = mTreeLoader.LoadTree(changesetId);

            if (sourceTree == null)
            {
                mLog.InfoFormat(
                    "The parents of the item to plug (revId: {0}, path: {1}) " +
                    "cannot be plug and they will be added. " +
                    "Because the tree for {2} cannot be obtained.",
                    copiedRevInfo.Id, copiedPath, changesetId);

                AddMissingParents(pathsToAdd);
                return;
            }

            if (!IsCopiedItemOnSourceTree(copiedPath, copiedRevInfo, sourceTree))
            {
                mLog.InfoFormat(
                    "The parents of the item to plug (revId: {0}, path: {1}) " +
                    "cannot be plug and they will be added. " +
                    "Because item to plug is not on '{1}' on the source tree.",
                    copiedRevInfo.Id, copiedPath);

                AddMissingParents(pathsToAdd);
                return;
            }

            foreach (string pathToAdd in pathsToAdd)
            {
                RevisionInfo revInfo = TreeWalker.GetNodeForPath(pathToAdd, sourceTree).RevInfo;

                // A parent whose item is already loaded gets a new directory instead, and the loop
                // goes on with the remaining parents.
                if (mServerTree.IsItemLoaded(revInfo.ItemId))
                {
                    mLog.WarnFormat(
                        "The parent to plug (itemId: {0}, path: {1}) is already " +
                        "loaded. A new directory is added.",
                        revInfo.ItemId, pathToAdd);

                    AddMissingParents(new List<string>() { pathToAdd });
                    continue;
                }

                // Each plugged parent is copied into both trees and then checked out.
                mServerTree.Copy(pathToAdd, revInfo, -1);
                mTreeOps.Copy(pathToAdd, revInfo, -1);
                mTreeOps.Checkout(pathToAdd);
            }
        }

        /// <summary>
        /// Runs after each rename to detect a directory move that shows up as moves of its
        /// children. The pair is collapsed into one move of the directory only when the source
        /// directory is left empty, the destination's parent was added, and IsMovedDir agrees. It
        /// then recurses with the two parent paths, so a chain of moved ancestors collapses level
        /// by level.
        /// </summary>
        void HandleRenamedParentMove(string srcPath, string dstPath)
        {
            string srcDir = WorkspacePath.GetParentDirectory(srcPath, '/');
            TreeNode srcDirNode = mServerTree.Find(srcDir);

            // Stops if the source directory is absent from mServerTree or still has children
            // there.
            if (srcDirNode == null || srcDirNode.HasChildren)
                return;

            TreeChangedNode dstDirChg = mTreeOps.FindInChanged(dstPath);
            TreeChangedNode dstChg = dstDirChg.Parent;

            if (!dstChg.Added)
                return;

            // The move reference of the renamed destination node is its source node, whose parent
            // is the source directory's changed node.
            TreeChangedNode srcChg = ((TreeChangedNode)dstDirChg.GetMoveReference()).Parent;

            // A rename within one directory is not a directory move.
            if (srcChg == dstChg)
                return;

            if (!IsMovedDir(srcChg, dstChg))
                return;

            string newDstPath = dstChg.GetCmPath();

            MoveDirectory(srcDir, srcChg, newDstPath, dstChg);
            HandleRenamedParentMove(srcDir, newDstPath);
        }

        /// <summary>
        /// Counts the children of the source directory that moved into the destination directory;
        /// these must be at least 80% of the source's children and 60% of the destination's.
        /// Example: 4 of 5 source children moved into a destination of 6 children gives 0.8 and
        /// about 0.67, so it counts as a move; with 8 destination children, 0.5 fails.
        /// </summary>
        static bool IsMovedDir(TreeChangedNode srcDirChg, TreeChangedNode dstDirChg)
        {
            int numMovedChildren = 0;

            foreach (TreeChangedNode srcChg in srcDirChg.Children)
            {
                if (!srcChg.MovedSrc)
                    continue;

                TreeChangedNode dstChg = (TreeChangedNode)srcChg.GetMoveReference();

                if (dstChg.Parent != dstDirChg)
                    continue;

                numMovedChildren++;
            }

            if (((double)numMovedChildren / (double)srcDirChg.ChildrenCount) < 0.8)
                return false;

            return ((double)numMovedChildren / (double)dstDirChg.ChildrenCount) >= 0.6;
        }

        /// <summary>
        /// Folds the destination directory's children into the source changed node, then turns that
        /// node into a moved source/destination pair that replaces both original nodes in their
        /// parents.
        /// </summary>
        void MoveDirectory(
            string srcPath,
            TreeChangedNode srcChg,
            string dstPath,
            TreeChangedNode dstChg)
        {
            TreeChangedNode srcParentChg = srcChg.Parent;
            TreeChangedNode dstParentChg = dstChg.Parent;

            // Prevent copy of moves that goes asymmetrically
            // In dirs that are moved, some children can be copied instead of moved
            foreach (TreeChangedNode dstChildChg in dstChg.Children)
            {
                // Children that did not arrive by a move, such as adds, are carried over
                // unchanged.
                if (!dstChildChg.MovedDst)
                {
                    srcChg.AddChild(dstChildChg);
                    continue;
                }

                TreeChangedNode dstCh = dstChildChg;
                TreeChangedNode srcCh = (TreeChangedNode)dstCh.GetMoveReference();

                // A child moved in from another directory, or under a new name, is carried over as
                // its own move.
                if (srcCh.Parent != srcChg || srcCh.Name != dstCh.Name)
                {
                    srcChg.AddChild(dstChildChg);
                    continue;
                }

                // A child that moved from this same directory under the same name travels with the
                // directory, so its separate move is dropped. It is kept only if it still carries
                // some other change.
                srcChg.RemoveChild(srcCh);

                SetWorkspaceChangedNodeToNormal.Set(dstCh);

                if (!IsChangeNeeded(dstCh))
                    continue;

                srcChg.AddChild(dstCh);
            }

            TreeMovedNodeConverter<TreeChangedNode>.CreateMovedNodesFromChangedNode(
                srcChg, out TreeChangedNode movedSrc, out TreeChangedNode movedDst);

            srcParentChg.RemoveChild(srcChg);
            srcParentChg.AddChild(movedSrc);

            // The moved destination takes the destination directory's name and is marked checked
            // out.
            movedDst.Name = dstChg.Name;
            movedDst.CheckedOut = true;
            dstParentChg.RemoveChild(dstChg);
            dstParentChg.AddChild(movedDst);

            // mServerTree is updated to match: the source path is removed and the moved revision
            // is placed at the destination path.
            mServerTree.Delete(srcPath);
            mServerTree.Copy(dstPath, movedDst.RevInfo, -1);
        }

        /// <summary>
        /// Builds add infos for the paths with default options and hands them to ProcessAdded, so
        /// the directories become new items rather than plugged ones.
        /// </summary>
        void AddMissingParents(List<string> pathsToAdd)
        {
            AddInfoBuilder taskToAdd = new AddInfoBuilder();
            taskToAdd.ItemAttributesChecker = new AttrChecker(null);
            List<ItemError> addErrors = new List<ItemError>();
            List<AddInfo> addInfos = taskToAdd.BuildAddInfos(pathsToAdd, new AddOptions(), addErrors);

            ProcessAdded(addInfos);
        }

        /// <summary>
        /// A node reset to normal is still kept when it has children or is a checked-out file; a
        /// normal directory without children, or an unchanged file, is dropped.
        /// </summary>
        static bool IsChangeNeeded(TreeChangedNode chg)
        {
            if (!chg.Normal)
                return true;

            if (chg.HasChildren)
                return true;

            return (chg.CheckedOut && !chg.IsDirectory());
        }

        /// <summary>
        /// True only when the source tree has a node at the copied path that carries the same item
        /// as the copied revision.
        /// </summary>
        static bool IsCopiedItemOnSourceTree(
            string copiedPath, RevisionInfo copiedRevInfo, TreeNode sourceTree)
        {
            TreeNode nodeToCopy = TreeWalker.GetNodeForPath(copiedPath, sourceTree);

            return nodeToCopy != null
                && nodeToCopy.RevInfo != null
                && nodeToCopy.RevInfo.ItemId == copiedRevInfo.ItemId;
        }

        /// <summary>
        /// Queries P4 file history for the revision and takes the changelist of the entry whose
        /// revision number and depot path both match; with no match the out value is -1.
        /// </summary>
        static bool TryGetChangelistIdFromP4Revision(
            P4RevisionSpec p4RevSpec,
            System.StringComparison pathComparison,
            P4Params p4Params,
            out int changelistId)
        {
            List<P4FileHistory> history = P4CommandLine.GetFilesHistory(
                new List<P4RevisionSpec>() { p4RevSpec }, 1, p4Params);

            foreach (P4FileHistory fileHistory in history)
            {
                if (fileHistory.RevisionNumber != p4RevSpec.Rev)
                    continue;

                if (!fileHistory.DepotPath.Equals(
                        p4RevSpec.DepotPath, pathComparison))
                {
                    continue;
                }

                changelistId = fileHistory.ChangelistId;
                return true;
            }

            changelistId = -1;
            return false;
        }

        /// <summary>
        /// Checks that the source depot path is its branch path followed directly by the copied
        /// path. Example: a branch of 12 characters and a copied path of 8 need a 20-character
        /// depot path with the copied path found at index 12. A depot path outside any known branch
        /// fails.
        /// </summary>
        static bool IsSameSourcePath(
            string copiedPath,
            string sourceDepotPath,
            string p4MainBranch,
            string p4BranchesFolder,
            System.StringComparison pathComparison)
        {
            if (!GetP4BranchPath.TryFromDepotPath(
                    sourceDepotPath, p4MainBranch, p4BranchesFolder,
                    pathComparison, out string branch))
            {
                return false;
            }

            return copiedPath.Length + branch.Length == sourceDepotPath.Length
                && branch.Length == sourceDepotPath.IndexOf(
                    copiedPath, branch.Length, copiedPath.Length, pathComparison);
        }

        /// <summary>
        /// Marks the copy for upload, so its content is uploaded rather than plugged, and returns a
        /// modification with the same path and chmod.
        /// </summary>
        static ModifiedContent ConvertCopiedToModifiedContent(
            P4Commit.Copied copied)
        {
            copied.MarkForUpload();

            ModifiedContent m = new ModifiedContent();
            m.Path = copied.Path;
            m.Chmod = copied.Chmod;

            return m;
        }

        /// <summary>
        /// Keyed by revision id and read for each copied change.
        /// </summary>
        readonly Dictionary<long, RevisionInfo> mRevsCache;
        readonly string mP4MainBranch;
        readonly string mP4BranchesFolder;
        readonly System.StringComparison mPathComparison;
        readonly P4Params mP4Params;
        /// <summary>
        /// Maps pulled changelist ids, passed as strings, to changeset ids.
        /// </summary>
        readonly SyncStorage mSyncStorage;

        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
