/*
 * Replays a list of import changes (adds, modifications, deletes, renames) onto two trees kept in
 * step: the ImportTreeOperations change tree and the ServerTree of the loaded changeset.
 * ApplyChanges pushes the changes onto a stack and pops them one at a time into the subclass's
 * ApplyChange, which uses the protected helpers here. A change that cannot be applied yet, such as
 * a move whose destination is taken, is pushed back to be retried later. The loop ends when the
 * stack empties or when the remaining changes have all been retried without progress. The
 * resulting change tree is then post-processed for copied directories and symlinks.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.Tree;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Import
{
    public abstract class ChangeApplier
    {
        /// <summary>
        /// Paths whose directory was replaced by a file in this applier; DoApplyDeleted treats a
        /// later delete of such a path as already done, so the new file is kept.
        /// </summary>
        protected Dictionary<string, Commit.Change> mDirsReplacedByFile =
            new Dictionary<string, Commit.Change>();

        protected ChangeApplier(
            ImportTreeOperations treeOps, ServerTree serverTree, TreeLoader treeLoader)
        {
            mTreeOps = treeOps;
            mServerTree = serverTree;
            mTreeLoader = treeLoader;
        }

        /// <summary>
        /// Resets the tree operations and the local item id sequence before each run, so one
        /// applier can process successive changesets. A null list means an empty changeset and only
        /// checks out the root.
        /// </summary>
        public void ApplyChanges(List<Commit.Change> changes, string csetId)
        {
            mTreeOps.SetServerTree(mServerTree.Root);
            mTreeOps.CleanChanges();
            GetLocalItemIdSequencer().Reset();

            if (changes == null)
            {
                // Special case to checkout an empty directory. 
                mTreeOps.Checkout(ROOT_PATH);
                return;
            }

            mCsetId = csetId;
            mChangesToApply = 0;

            PushChangesInStack(changes);

            // Progress means the stack shrank after the pop; a change pushed back (directly or
            // through RepositionRenameOperations) leaves Count equal to pendingChanges, and
            // loopsWithoutChanges counts such consecutive retries.
            int loopsWithoutChanges = 0;
            while (mChanges.Count > 0)
            {
                long pendingChanges = mChanges.Count;
                Commit.Change c = mChanges.Pop();
                ApplyChange(c);

                if (IsChangeApplied(pendingChanges))
                {
                    loopsWithoutChanges = 0;
                    continue;
                }

                // With 3 pending changes, failed tries with loopsWithoutChanges at 0, 1 and 2 are
                // allowed; the fourth consecutive failure finds 3 < 3 false and stops the loop.
                if (AreThereChangesNotTried(loopsWithoutChanges, pendingChanges))
                {
                    loopsWithoutChanges++;
                    continue;
                }

                // This means that all changes in the stack have been tried
                // one time and they can't be processed
                LogPendingChangesToProcess();
                break;
            }

            // If the loop ran but mChangesToApply stayed 0, the outcome matches an empty
            // changeset: only the root is checked out.
            if (!WasAnyChangeApplied())
            {
                // Special case to checkout an empty directory. 
                mTreeOps.Checkout(ROOT_PATH);
                return;
            }

            // Both passes walk the final change tree, so they must run after every change has been
            // applied.
            CheckoutCopiedDirsWithChanges(mTreeOps.GetInternalChangesTree());
            AdjustSymlinks(mTreeOps.GetInternalChangesTree());
        }

        protected abstract void ApplyChange(Commit.Change c);

        /// <summary>
        /// Normalizes the path to start with '/' and stores it back on the change. Deleting a path
        /// that is not in the server tree only logs a warning and is not counted as applied.
        /// </summary>
        protected void ApplyDeleted(Commit.Deleted d)
        {
            d.Path = GetPath(d.Path);

            if (mServerTree.Find(d.Path) == null)
            {
                mLog.WarnFormat("Trying to delete an unexisting item [{0}], mark: {1}", d.Path, mCsetId);
                return;
            }

            DoApplyDeleted(d.Path);
        }

        /// <summary>
        /// Adds the item together with any missing parent directories and counts one applied
        /// change.
        /// </summary>
        protected void ProcessNormalAdd(Commit.Modified m)
        {
            ProcessAdded(m);
            mChangesToApply++;
        }

        /// <summary>
        /// Builds AddInfos for the change's path and for every parent directory not yet present in
        /// either tree.
        /// </summary>
        protected void ProcessAdded(Commit.Change added)
        {
            List<AddInfo> addInfos = GetAddInfos(added);

            ProcessAdded(addInfos);
        }

        /// <summary>
        /// Each AddInfo (recursively with its children) gets local revision data before being added
        /// to both trees, so both trees hold the same revision infos.
        /// </summary>
        protected void ProcessAdded(List<AddInfo> addInfos)
        {
            foreach (AddInfo addInfo in addInfos)
            {
                string parentPath = addInfo.Name;
                FillLocalRevInfosForAddInfo(parentPath, addInfo);

                mTreeOps.Add(parentPath, addInfo);
                mServerTree.Add(parentPath, addInfo);
            }
        }

        /// <summary>
        /// Retypes as a symlink every node whose protection equals SYMLINK_FSPROTECTION, recursing
        /// through all children.
        /// </summary>
        void AdjustSymlinks(TreeChangedNode node)
        {
            if (node.ItemFSProtection == SYMLINK_FSPROTECTION)
                node.RevInfo.Type = EnumRevisionType.enSymLink;

            if (node.Children == null)
                return;

            foreach (TreeChangedNode n in node.Children)
                AdjustSymlinks(n);
        }

        /// <summary>
        /// Returns true when it handled the change itself: a path unknown to both trees is added,
        /// and a path loaded as a directory is deleted, re-added as a file and recorded in
        /// mDirsReplacedByFile. Returns false for an existing file or for an item already in the
        /// change tree, leaving the caller to treat it as a modification.
        /// </summary>
        protected bool ProcessModifiedBasedOnLoaded(Commit.ModifiedContent m, TreeNode loaded)
        {
            TreeChangedNode changedNode = mTreeOps.FindInChanged(m.Path);

            if (loaded == null && changedNode == null)
            {
                ApplyAdded(m);
                return true;
            }

            if (loaded != null && loaded.IsDirectory())
            {
                DoApplyDeleted(m.Path);
                ApplyAdded(m);
                mDirsReplacedByFile.Add(m.Path, m);

                mLog.InfoFormat(
                    "The item {0} was converted from directory to file. " +
                    "cset mark: {1}",
                    m.Path, mCsetId);

                return true;
            }

            return false;
        }

        protected abstract void ApplyModified(Commit.ModifiedContent m);

        protected abstract void ApplyAdded(Commit.ModifiedContent m);

        /// <summary>
        /// A Chmod of -1 means no permissions were given, so only the checkout is recorded.
        /// </summary>
        protected void ProcessNormalCheckout(Commit.Modified m)
        {
            mTreeOps.Checkout(m.Path);
            if (m.Chmod != -1)
                mTreeOps.SetItemFSProtection(m.Path, m.Chmod);

            mChangesToApply++;
        }

        /// <summary>
        /// For a path already turned from a directory into a file, the delete is counted but not
        /// performed, which keeps the file added by ProcessModifiedBasedOnLoaded.
        /// </summary>
        protected void DoApplyDeleted(string path)
        {
            if (mDirsReplacedByFile.ContainsKey(path))
            {
                mChangesToApply++;
                return;
            }

            mTreeOps.Delete(path);
            mServerTree.Delete(path);

            mChangesToApply++;
        }

        /// <summary>
        /// For example, "src/a.cs" becomes "/src/a.cs"; a path already starting with '/' is
        /// returned unchanged.
        /// </summary>
        protected string GetPath(string path)
        {
            return path.StartsWith("/") ? path : "/" + path;
        }

        /// <summary>
        /// Returns true when the move is done or deferred by repositioning. It returns false when
        /// the source is missing, source and destination are the same node, the move becomes a
        /// temporary move, or the source is deleted instead. Paths are normalized in place on the
        /// change, so a requeued rename is retried with its rooted paths.
        /// </summary>
        protected bool ApplyRenamed(Commit.Renamed renamed)
        {
            renamed.SrcPath = GetPath(renamed.SrcPath);

            TreeNode sourceNode = mServerTree.Find(renamed.SrcPath);

            if (sourceNode == null)
            {
                mLog.WarnFormat(
                    "Can't apply move [{0}] to [{1}] because source can't be found. Cset mark {2}",
                    renamed.SrcPath, renamed.DstPath, mCsetId);
                return false;
            }

            renamed.DstPath = GetPath(renamed.DstPath);

            string dstParent = WorkspacePath.GetParentDirectory(renamed.DstPath, '/');

            // An item cannot be moved directly into itself or one of its descendants, so the
            // source is first moved to a temporary name and the rename is requeued.
            if (IsMoveInside(renamed, dstParent))
            {
                ProcessTmpMoved(renamed);
                return false;
            }

            // For a rename, GetPathForMissingParents yields the destination's parent, so this
            // creates that directory and any missing ancestors before the move.
            if (IsMissingItem(dstParent))
                ProcessAdded(renamed);

            TreeNode dstNode = mServerTree.Find(renamed.DstPath);

            if (dstNode == null)
            {
                DoApplyMove(renamed.SrcPath, renamed.DstPath);
                return true;
            }

            // Source and destination resolve to the same item, so there is nothing to move.
            if (sourceNode == dstNode)
                return false;

            // A destination directory that holds only empty subdirectories, recursively, is
            // deleted so the moved item can take its place.
            if (dstNode.IsDirectory() && IsEmptyDirectory(dstNode))
            {
                mLog.InfoFormat(
                    "The destination of the move [{0}] to [{1}] is an empty directory. Remove it! Cset mark {2}",
                   renamed.SrcPath, renamed.DstPath, mCsetId);
                DoApplyDeleted(renamed.DstPath);
                DoApplyMove(renamed.SrcPath, renamed.DstPath);
                return true;
            }

            // With no other change left that could free the destination, the clash cannot resolve,
            // so the source is deleted instead of being moved.
            if (mChanges.Count == 0)
            {
                mLog.WarnFormat(
                    "Can't apply move [{0}] to [{1}] because dst already exists! Removing src!. Cset mark {2}",
                    renamed.SrcPath, renamed.DstPath, mCsetId);
                DoApplyDeleted(renamed.SrcPath);
                return false;
            }

            // Otherwise the move is deferred behind other pending changes, in case one of them
            // frees the destination.
            RepositionRenameOperations(renamed);

            return true;
        }

        /// <summary>
        /// A modification yields its own path, a rename yields its destination's parent, and any
        /// other change yields an empty string; subclasses may override this.
        /// </summary>
        protected virtual string GetPathForMissingParents(Commit.Change change)
        {
            if (change is Commit.Modified)
                return ((Commit.Modified)change).Path;

            if (change is Commit.Renamed)
            {
                string dstPath = ((Commit.Renamed)change).DstPath;
                return WorkspacePath.GetParentDirectory(dstPath, '/');
            }

            return string.Empty;
        }

        /// <summary>
        /// An item counts as missing only if neither the server tree nor the pending change tree
        /// contains it.
        /// </summary>
        protected bool IsMissingItem(string path)
        {
            return mServerTree.Find(path) == null
                && mTreeOps.FindInChanged(path) == null;
        }

        /// <summary>
        /// Returns null when the loader has no tree for the changeset.
        /// </summary>
        protected ServerTree GetServerTree(long csetId)
        {
            TreeNode root = mTreeLoader.LoadTree(csetId);
            if (root == null)
                return null;

            return new ServerTree(root);
        }

        /// <summary>
        /// Renames the source's last name part to a unique temporary name, then requeues the move
        /// from that new source. Only the last name part of the path is changed.
        /// </summary>
        void ProcessTmpMoved(Commit.Renamed renamed)
        {
            // The GUID suffix makes the temporary name unique under the parent. Both trees are
            // moved before the rename is requeued, so the retry starts from the temporary source.
            string srcName = WorkspacePath.GetItemName(renamed.SrcPath);
            string tmpMove = "temporary" + Guid.NewGuid().ToString();

            string oldSrcPath = renamed.SrcPath;

            renamed.SrcPath = WorkspacePath.CombineCmPath(
                WorkspacePath.GetParentDirectory(oldSrcPath, '/'), tmpMove);
            mTreeOps.Move(oldSrcPath, renamed.SrcPath);
            mServerTree.Move(oldSrcPath, renamed.SrcPath, mCsetId);

            RepositionRenameOperations(renamed);
        }

        /// <summary>
        /// True when the destination parent is the source itself or lies beneath it; for example,
        /// moving "/a" to "/a/b/c" gives parent "/a/b", which is under "/a".
        /// </summary>
        static bool IsMoveInside(Commit.Renamed renamed, string parent)
        {
            return PathHelper.IsSamePath(renamed.SrcPath, parent) ||
                PathHelper.IsParentOf(renamed.SrcPath, parent);
        }

        /// <summary>
        /// Takes the next stack entry, and keeps taking entries while they are renames already
        /// marked Repositioned, stopping at the first other change or at an empty stack. Trace with
        /// this rename R and a top entry X that is not repositioned: unsent is [R, X], ShiftList
        /// makes [X, R], reversing gives [R, X], and pushing leaves X on top, so X is tried before
        /// R.
        /// </summary>
        void RepositionRenameOperations(Commit.Renamed renamed)
        {
            mLog.InfoFormat(
                "Processing Cset mark:{0} pushing back move op {1} to {2}",
                mCsetId, renamed.SrcPath, renamed.DstPath);

            // The flag lets later repositionings step past this rename, so it cannot keep jumping
            // ahead of other pending changes.
            renamed.Repositioned = true;

            List<Commit.Change> unsent = new List<Commit.Change>();
            unsent.Add(renamed);

            Commit.Change olderChange = null;

            while (true)
            {
                if (mChanges.Count == 0)
                {
                    olderChange = null;
                    break;
                }

                olderChange = mChanges.Pop();
                mLog.InfoFormat(
                    "Processing Cset mark:{0} pushing back operation {1}",
                    mCsetId, olderChange.ToString());

                unsent.Add(olderChange);

                if (olderChange == null ||
                    !(olderChange is Commit.Renamed) ||
                    !((Commit.Renamed)olderChange).Repositioned)
                    break;
            }

            ShiftList(unsent);

            unsent.Reverse();
            foreach (Commit.Change change in unsent)
                mChanges.Push(change);
        }

        /// <summary>
        /// Moves the last element to the front; lists of zero or one element are left unchanged.
        /// </summary>
        void ShiftList(List<Commit.Change> list)
        {
            if (list == null || list.Count <= 1)
                return;

            Commit.Change element = list[list.Count - 1];

            list.RemoveAt(list.Count - 1);
            list.Insert(0, element);
        }

        /// <summary>
        /// Every move done here counts as one applied change.
        /// </summary>
        void DoApplyMove(string srcpath, string dstpath)
        {
            mTreeOps.Move(srcpath, dstpath);
            mServerTree.Move(srcpath, dstpath, mCsetId);

            mChangesToApply++;
        }

        /// <summary>
        /// Every node and child gets a fresh item id from the shared sequencer and the local
        /// changeset id -1; the sequencer is reset at the start of each ApplyChanges run.
        /// </summary>
        void FillLocalRevInfosForAddInfo(string path, AddInfo addInfo)
        {
            addInfo.RevInfo = LocalRevisionInfoBuilder.BuildLocalAddRevisionInfo(
                RepId.Invalid, LOCAL_CHANGESET_ID,
                GetLocalItemIdSequencer().GeItemId(),
                addInfo.InitialRevisionType,
                null);

            if (addInfo.Children == null || addInfo.Children.Count == 0)
                return;

            foreach (AddInfo child in addInfo.Children)
            {
                string childPath = WorkspacePath.CombineCmPath(path, child.Name);
                FillLocalRevInfosForAddInfo(childPath, child);
            }
        }

        /// <summary>
        /// Changes are pushed in reverse, so the first one in the list is popped first. Deletes of
        /// existing files are held back and pushed last, so they are popped before everything else,
        /// while deletes of directories or unknown paths keep their place. For example, [M /a, D /f
        /// (a file), R /x /y] pushes R, M and then D, so the pop order is D, M, R.
        /// </summary>
        void PushChangesInStack(List<Commit.Change> changes)
        {
            List<Commit.Change> unsent = new List<Commit.Change>();

            for (int i = changes.Count - 1; i >= 0; i--)
            {
                Commit.Change c = changes[i];

                if (!(c is Commit.Deleted))
                {
                    mChanges.Push(c);
                    continue;
                }

                string delPath = GetPath((c as Commit.Deleted).Path);

                TreeNode delNode = mServerTree.Find(delPath);

                if (delNode == null ||
                    delNode.IsDirectory())
                {
                    mChanges.Push(c);
                    continue;
                }

                unsent.Add(c);
            }

            for (int i = 0; i < unsent.Count; i++)
            {
                mChanges.Push(unsent[i]);
            }
        }

        /// <summary>
        /// Returns whether the subtree holds real changes; a node counts when it is checked out or
        /// was not copied. A copied directory with any changed descendant is itself marked checked
        /// out.
        /// </summary>
        bool CheckoutCopiedDirsWithChanges(TreeChangedNode node)
        {
            bool bChanges = node.CheckedOut || !node.Copied;

            if (node.Children == null)
                return bChanges;

            foreach (TreeChangedNode childNode in node.Children)
            {
                bool subtreeChanges = CheckoutCopiedDirsWithChanges(childNode);

                if (subtreeChanges && node.Copied)
                    node.CheckedOut = true;

                bChanges |= subtreeChanges;
            }

            return bChanges;
        }

        /// <summary>
        /// The AttrChecker has no data provider, so binary checks here go by extension only. The
        /// change is registered under its own path only when that path is not already in the parent
        /// list, so its entry reads as a file while every other path reads as a directory.
        /// </summary>
        List<AddInfo> GetAddInfos(Commit.Change m)
        {
            string parentPath = GetPathForMissingParents(m);

            List<string> pathsToAdd = GetParentsToAdd(parentPath);

            AttrChecker attrChecker = new AttrChecker(null);
            if (!pathsToAdd.Contains(parentPath))
            {
                pathsToAdd.Add(parentPath);
                attrChecker.AddEntry(m);
            }

            AddInfoBuilder addInfoBuilder = new AddInfoBuilder();

            addInfoBuilder.ItemAttributesChecker = attrChecker;

            List<AddInfo> infos = addInfoBuilder.BuildAddInfos(
                pathsToAdd,
                new Codice.Client.Commands.AddOptions(),
                new List<ItemError>());

            return infos;
        }

        /// <summary>
        /// Checks each prefix of the path except the last element and returns the ones that need
        /// creating, shallowest first; for example, "/a/b/c.txt" checks "/a" and then "/a/b".
        /// Starting at index 1 skips the empty element produced by the leading '/'.
        /// </summary>
        protected List<string> GetParentsToAdd(string path)
        {
            List<string> result = new List<string>();
            string partialPath = ROOT_PATH;

            string[] elems = path.Split('/');
            for (int i = 1; i < elems.Length - 1; i++)
            {
                partialPath = WorkspacePath.CombineCmPath(partialPath, elems[i]);

                if (!NeedsParentToBeAdded(partialPath, result))
                    continue;

                result.Add(partialPath);
            }

            return result;
        }

        /// <summary>
        /// Returns false for paths already listed or present in either tree. A directory under a
        /// moved source or a deleted path is added to the list directly and false is returned, so
        /// the caller does not add it twice; it is then re-created as a new item.
        /// </summary>
        protected bool NeedsParentToBeAdded(string directory, List<string> paths)
        {
            if (paths.Contains(directory))
                return false;

            if (mServerTree.Find(directory) != null)
                return false;

            if (mTreeOps.FindInChanged(directory) != null)
                return false;

            if (mTreeOps.IsUnderMovedSrcOrDeleted(directory))
            {
                paths.Add(directory);

                mLog.InfoFormat(
                    "The parent {0} was deleted or moved in the current changeset, so, it will be added as new item. " +
                    "cset mark {1}.",
                     directory, mCsetId);
                return false;
            }

            return true;
        }

        protected LocalItemIdSequencer GetLocalItemIdSequencer()
        {
            if (mLocalItemIdSequencer == null)
                mLocalItemIdSequencer = new LocalItemIdSequencer();

            return mLocalItemIdSequencer;
        }

        /// <summary>
        /// A directory whose subtree holds only directories counts as empty; any file below it
        /// makes it non-empty.
        /// </summary>
        static bool IsEmptyDirectory(TreeNode node)
        {
            if (!node.IsDirectory())
                return false;

            if (!node.HasChildren)
                return true;

            foreach (TreeNode child in node.Children)
            {
                if (!IsEmptyDirectory(child))
                    return false;
            }

            return true;
        }

        bool WasAnyChangeApplied()
        {
            return mChangesToApply != 0;
        }

        bool IsChangeApplied(long pendingChanges)
        {
            return pendingChanges != mChanges.Count;
        }

        bool AreThereChangesNotTried(long loopsWithoutChanges, long pendingChanges)
        {
            return loopsWithoutChanges < pendingChanges;
        }

        /// <summary>
        /// Logs at fatal level the count of stuck changes and then each of them.
        /// </summary>
        void LogPendingChangesToProcess()
        {
            mLog.FatalFormat(
                "Can't apply changes, iterated {0} times without being able to proceed",
                mChanges.Count);

            foreach (Commit.Change change in mChanges)
            {
                mLog.FatalFormat("\t{0}", change.ToString());
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("import");

        const string ROOT_PATH = "/";
        /// <summary>
        /// Compared against each node's ItemFSProtection by AdjustSymlinks.
        /// </summary>
        const int SYMLINK_FSPROTECTION = 40960;
        /// <summary>
        /// Marks the revision infos built here as local, not taken from a stored changeset.
        /// </summary>
        const long LOCAL_CHANGESET_ID = -1;

        protected string mCsetId;

        protected ImportTreeOperations mTreeOps;

        protected ServerTree mServerTree;

        /// <summary>
        /// Pending changes; the top is the next one to apply, and deferred changes are pushed back
        /// onto it.
        /// </summary>
        Stack<Commit.Change> mChanges = new Stack<Commit.Change>();

        protected TreeLoader mTreeLoader;

        /// <summary>
        /// Counts applied changes, including skipped deletes of replaced directories;
        /// WasAnyChangeApplied only tests it against zero.
        /// </summary>
        protected int mChangesToApply;
        LocalItemIdSequencer mLocalItemIdSequencer;
    }
}
