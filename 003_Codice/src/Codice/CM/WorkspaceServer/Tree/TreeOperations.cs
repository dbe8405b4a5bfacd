/*
 * Records workspace changes as a tree of TreeChangedNode objects layered over a base tree whose
 * nodes subclasses expose only as plain objects. Most public operations first call
 * ProcessTreeForNode to find or create the changed node on a path, creating changed nodes for
 * ancestors from base tree nodes on the way, then set status flags on it or pass it to deleter,
 * converter or remover helpers. Subclasses supply the root of the changes tree and the base tree
 * lookups, which the protected walking overloads combine. Checkin removes the given changes and
 * clears the whole changes tree when the remover reports that everything must go.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

using Codice.Client.Common;
using Codice.Client.Common.Tree;
using Codice.CM.WorkspaceServer.Tree.Changes;

namespace Codice.CM.WorkspaceServer.Tree
{
    /// <summary>
    /// Holds no fields of its own; all state lives in the tree returned by GetCurrentChangesTree,
    /// so every operation here changes that shared tree in place.
    /// </summary>
    public abstract class TreeOperations
    {
        public abstract void CleanChanges();

        protected internal abstract TreeChangedNode GetCurrentChangesTree();
        /// <summary>
        /// Implementations return the changed node for a path; the public operations change
        /// whatever node it returns without creating one themselves.
        /// </summary>
        protected abstract TreeChangedNode ProcessTreeForNode(string cmpath);
        protected abstract List<TreeChangedNode> ProcessTreeForChildren(
            string parentCmPath, HashSet<string> childrenNames);

        protected abstract object GetTreeChildByName(
            string name, object node);
        protected abstract Dictionary<string, object> GetTreeChildrenByNames(
            HashSet<string> names, object node);

        /// <summary>
        /// Produces a new changed node that is not yet attached; callers add it to the right parent
        /// themselves.
        /// </summary>
        protected abstract TreeChangedNode BuildTreeChangedNodeFromTreeNode(
            object treeNode);

        /// <summary>
        /// Creates the changed node for the path if it is absent and flags it checked out; its
        /// revision is left as it is.
        /// </summary>
        public void Checkout(string cmpath)
        {
            TreeChangedNode chNode = ProcessTreeForNode(cmpath);
            chNode.CheckedOut = true;
        }

        public void SetItemFSProtection(string cmpath, int itemFSProtection)
        {
            TreeChangedNode chNode = ProcessTreeForNode(cmpath);

            // The current protection is stored as the replaced value before being overwritten, so
            // the earlier value stays on the node.
            chNode.SetAsReplacedFsProtection(chNode.ItemFSProtection);
            chNode.ItemFSProtection = itemFSProtection;
        }

        public void RebaseCheckedOutItem(string cmpath, RevisionInfo newRevInfo)
        {
            // Uses GetChangesTree, a pure lookup, so no node is created here; a missing node goes
            // to CmAssert.CheckNull.
            TreeChangedNode chNode = GetChangesTree(cmpath);

            CmAssert.CheckNull(chNode,
                "The item to rebase wasn't found");

            // A node that was not replaced must already be checked out, and only its revision
            // changes.
            if (!chNode.Replaced)
            {
                CmAssert.AssertTrue(chNode.CheckedOut,
                    "The item to rebase has to be checked out");

                chNode.UpdateRevisionInfo(newRevInfo);
                return;
            }

            // A replaced node becomes checked out: its replacement record is cleared with null and
            // it takes the new revision.
            chNode.CheckedOut = true;

            chNode.SetAsReplaced(null);
            chNode.UpdateRevisionInfo(newRevInfo);

            // Copied nodes also return to Normal status, leaving the checked-out flag as their
            // only change.
            if (!chNode.Copied)
                return;

            chNode.Status = TreeNodeStatus.Normal;
        }

        /// <summary>
        /// Added and checked-out nodes are rejected, a node already copied only gets the new
        /// revision and protection, and Normal or MovedDst nodes first record what they replace.
        /// Any other status throws NotSupportedException.
        /// </summary>
        public void Copy(
            string cmpath, RevisionInfo revInfo,
            int fsProtection,
            RevisionInfo replacedRevInfo, int replacedFsProtection)
        {
            TreeChangedNode chNode = ProcessTreeForNode(cmpath);

            if (chNode.Added)
                throw new NotSupportedException();

            // Tested before the checked-out check, so a node that is both copied and checked out
            // is refreshed rather than rejected.
            if (chNode.Copied)
            {
                chNode.UpdateRevisionInfo(revInfo);
                chNode.ItemFSProtection = fsProtection;
                return;
            }

            if (chNode.CheckedOut)
                throw new NotSupportedException();

            if (chNode.Normal || chNode.MovedDst)
            {
                // A null replacedRevInfo leaves the replaced revision untouched; a value of -2
                // does the same for the replaced protection.
                if (replacedRevInfo != null)
                    chNode.SetAsReplaced(replacedRevInfo);

                if (replacedFsProtection != -2)
                    chNode.SetAsReplacedFsProtection(replacedFsProtection);

                // A MovedDst node keeps its status, staying a move destination while carrying the
                // copied revision.
                if (chNode.Normal)
                    chNode.Status = TreeNodeStatus.Copied;

                chNode.UpdateRevisionInfo(revInfo);
                chNode.ItemFSProtection = fsProtection;

                return;
            }

            throw new NotSupportedException();
        }

        public void Checkin(
            string cmBasePath,
            TreeChangedNode changes,
            TreeNode resultTree)
        {
            // Null changes mean nothing was checked in, and the tree is left untouched.
            if (changes == null)
                return;

            // Subclasses can supply another remover through GetChangesRemover; the default works
            // on the current changes tree.
            ChangesRemover changesRemover = GetChangesRemover(cmBasePath);

            changesRemover.RemoveChanges(cmBasePath, changes, resultTree);

            if (!changesRemover.IsCleanAllNeeded())
                return;

            CleanChanges();
        }

        protected virtual ChangesRemover GetChangesRemover(
            string cmBasePath)
        {
            return new ChangesRemover(GetCurrentChangesTree());
        }

        /// <summary>
        /// Creates the parent's changed node first, then adds an Added node; the name in info is
        /// derived from the parent and full path and replaces whatever info held.
        /// </summary>
        public void Add(string cmpath, AddInfo info)
        {
            string parentCmPath = WorkspacePath.GetParentDirectory(cmpath);
            TreeChangedNode parent = ProcessTreeForNode(parentCmPath);

            info.Name = WorkspacePath.GetName(parentCmPath, cmpath);

            ProcessAddedNodes(parent, new AddInfo[] { info });
        }

        public void DeleteChildren(string parentCmPath, HashSet<string> childNames)
        {
            // All children are resolved in one pass over the parent, not one path walk per child.
            List<TreeChangedNode> chNodes = ProcessTreeForChildren(
                parentCmPath, childNames);

            // Fewer than 500 names counts as small: 499 names pass true to the deleter, 500 pass
            // false.
            bool bIsSmallChanges = childNames.Count < 500;

            TreeChangedNode currentChanges = GetCurrentChangesTree();

            foreach (TreeChangedNode chDeletedNode in chNodes)
                WorkspaceChangedNodeDeleter.Delete<TreeChangedNode>(
                    chDeletedNode, chDeletedNode.Parent,
                    currentChanges, bIsSmallChanges);
        }

        public void Delete(string cmpath)
        {
            TreeChangedNode chDeletedNode = ProcessTreeForNode(cmpath);

            CmAssert.CheckNull(chDeletedNode,
                "The item to delete wasn't found");

            TreeChangedNode currentChanges = GetCurrentChangesTree();

            // The deleter gets the node, its parent and the changes root, and decides how the
            // deletion is recorded.
            WorkspaceChangedNodeDeleter.Delete<TreeChangedNode>(
                chDeletedNode, chDeletedNode.Parent,
                currentChanges);
        }

        /// <summary>
        /// A move onto the same path does nothing. The source node and both parents are created in
        /// the changes tree before a branch is chosen, so the destination parent exists even for a
        /// plain rename.
        /// </summary>
        public void Move(string srcPath, string dstPath)
        {
            if (srcPath == dstPath)
                return;

            TreeChangedNode chNode = ProcessTreeForNode(srcPath);

            CmAssert.CheckNull(chNode,
                "The item to move wasn't found");

            TreeChangedNode chDst = ProcessTreeForNode(
                WorkspacePath.GetParentDirectory(dstPath));

            CmAssert.CheckNull(chDst,
                "The move destination wasn't found");

            TreeChangedNode chSrcParent = ProcessTreeForNode(
                WorkspacePath.GetParentDirectory(srcPath));

            CmAssert.CheckNull(chSrcParent,
                "The move source wasn't found");

            string dstFileName = WorkspacePath.GetItemName(dstPath);

            // Added and plain-copied nodes keep no move pair: they are renamed and, across
            // parents, reparented directly.
            if (chNode.Added || chNode.SimpleCopied)
            {
                chNode.Name = dstFileName;
                if (chSrcParent == chDst)
                    return;
                chSrcParent.RemoveChild(chNode);
                chDst.AddChild(chNode);
                return;
            }

            // A node that is already a move destination is moved again instead of creating a
            // second pair; its move reference is the other end of the first move.
            if (chNode.MovedDst)
            {
                TreeChangedNode dstReference = (TreeChangedNode)
                    chNode.GetMoveReference();

                CmAssert.AssertIsNotNull(dstReference);

                TreeChangedNode srcParent = chNode.Parent;
                TreeChangedNode dstParent = dstReference.Parent;

                srcParent.RemoveChild(chNode);

                // Moving onto the reference's own parent and name cancels the move: the reference
                // is removed, and the node vanishes unless it is checked out or has children, in
                // which case it is reset to Normal and put back.
                if (dstParent == chDst && dstReference.Name == dstFileName)
                {
                    dstParent.RemoveChild(dstReference);

                    if (!chNode.CheckedOut && !chNode.HasChildren)
                        return;

                    SetWorkspaceChangedNodeToNormal.Set(chNode);

                    chNode.Name = dstFileName;
                    chDst.AddChild(chNode);
                    return;
                }

                // Otherwise the destination node is renamed and reparented, keeping its link to
                // the source.
                chNode.Name = dstFileName;
                chDst.AddChild(chNode);
                return;
            }

            TreeChangedNode srcMovedNode;
            TreeChangedNode dstMovedNode;

            // First move of an item: the converter yields a source and a destination node; the
            // source takes the original's place under the old parent, the destination goes under
            // the new parent with the new name.
            TreeMovedNodeConverter<TreeChangedNode>.CreateMovedNodesFromChangedNode(
                chNode, out srcMovedNode, out dstMovedNode);

            chSrcParent.RemoveChild(chNode);
            chSrcParent.AddChild(srcMovedNode);

            dstMovedNode.Name = dstFileName;
            chDst.AddChild(dstMovedNode);
        }

        /// <summary>
        /// Relocates an existing changed node without recording a move; a path with no changed node
        /// is left alone and nothing is created.
        /// </summary>
        protected void MoveWithoutCreatingChanges(string srcPath, string dstPath)
        {
            if (srcPath == dstPath)
                return;

            TreeChangedNode chNode = TreeWalker.GetNodeForPath(srcPath, GetCurrentChangesTree()) as TreeChangedNode;

            if (chNode == null)
                return;

            TreeChangedNode chSrcParent = ProcessTreeForNode(
                WorkspacePath.GetParentDirectory(srcPath));

            CmAssert.CheckNull(chSrcParent,
                "The move source wasn't found");

            TreeChangedNode chDstParent = ProcessTreeForNode(
                WorkspacePath.GetParentDirectory(dstPath));

            CmAssert.CheckNull(chDstParent,
                "The move destination wasn't found");

            chSrcParent.RemoveChild(chNode);

            chNode.Name = WorkspacePath.GetItemName(dstPath);

            chDstParent.AddChild(chNode);
        }

        /// <summary>
        /// Returns null when the path has no changed node; nothing is created.
        /// </summary>
        protected TreeChangedNode GetChangesTree(string cmPath)
        {
            return TreeWalker.GetNodeForPath(cmPath, GetCurrentChangesTree()) as TreeChangedNode;
        }

        /// <summary>
        /// Builds a new tree holding only the nodes on the given paths, each with its name and
        /// revision but Normal status. Paths with a shared prefix share nodes: /a/b and /a/c give
        /// one a with children b and c.
        /// </summary>
        protected TreeChangedNode BuildNormalizedChangesTreeFromPaths(
            TreeChangedNode changesTree,
            string[] cmpaths)
        {
            TreeChangedNode result = new TreeChangedNode(
                changesTree.Name, changesTree.RevInfo, TreeNodeStatus.Normal);

            foreach (string cmpath in cmpaths)
            {
                TreeChangedNode currentTreeSource = changesTree;
                TreeChangedNode currentTreeResult = result;

                // The root already exists in the result, so / adds nothing.
                if (cmpath == "/")
                    continue;

                // /a/b splits into an empty string, a and b, so the loop starts at index 1.
                string[] pathParts = cmpath.Split('/');
                for (int i = 1; i < pathParts.Length; i++)
                {
                    string namePart = pathParts[i];

                    TreeChangedNode childSource = currentTreeResult.GetChildByName(namePart)
                        as TreeChangedNode;

                    TreeChangedNode currentSource = currentTreeSource.GetChildByName(namePart)
                        as TreeChangedNode;

                    // Every segment must exist in changesTree, since the new node copies Name and
                    // RevInfo from the source child.
                    if (childSource == null)
                    {
                        childSource = new TreeChangedNode(
                            currentSource.Name, currentSource.RevInfo, TreeNodeStatus.Normal);

                        currentTreeResult.AddChild(childSource);
                    }

                    currentTreeSource = currentSource;
                    currentTreeResult = childSource;
                }
            }

            return result;
        }

        /// <summary>
        /// Lets subclasses render paths in error messages; the default returns the path unchanged.
        /// </summary>
        protected virtual string DisplayErrorPath(string cmpath)
        {
            return cmpath;
        }

        protected TreeChangedNode ProcessTreeForNode(
            TreeChangedNode changedTree, object tree, string cmpath)
        {
            object treeNodeDummy;

            return ProcessTreeForNode(changedTree, tree, cmpath, out treeNodeDummy);
        }

        /// <summary>
        /// Creates the parent's changed node, then resolves each name from its live changed
        /// children or else from the base tree, building and attaching changed nodes for the
        /// latter. The result follows the iteration order of childrenNames; a name found in neither
        /// throws with the combined path.
        /// </summary>
        protected List<TreeChangedNode> ProcessTreeForChildren(
            TreeChangedNode changedTree, object tree,
            string parentCmPath, HashSet<string> childrenNames)
        {
            object parentTreeNode;

            TreeChangedNode parent = ProcessTreeForNode(
                changedTree, tree, parentCmPath, out parentTreeNode);

            Dictionary<string, object> childrenTreeInfo =
                GetTreeChildrenByNames(childrenNames, parentTreeNode);

            Dictionary<string, TreeChangedNode> childrenChangedInfo =
                GetChangedChildrenByNames(childrenNames, parent);

            List<TreeChangedNode> result = new List<TreeChangedNode>();

            foreach (string childName in childrenNames)
            {
                TreeChangedNode childTreeChanged;

                // Existing changes win over the base tree, so an already changed child is returned
                // as is.
                if (childrenChangedInfo.TryGetValue(childName, out childTreeChanged))
                {
                    result.Add(childTreeChanged);
                    continue;
                }

                object childTreeNode;
                if (!childrenTreeInfo.TryGetValue(
                        childName, out childTreeNode))
                {
                    throw new Exception(string.Format(
                        "Can't find item {0} in tree",
                        DisplayErrorPath(
                            WorkspacePath.CombineCmPath(
                                parentCmPath, childName))));
                }

                childTreeChanged = BuildTreeChangedNodeFromTreeNode(childTreeNode);

                // No duplicate check is needed: the name was just found absent among the live
                // changed children.
                parent.AddChildWithoutChecks(childTreeChanged);

                result.Add(childTreeChanged);
            }

            return result;
        }

        /// <summary>
        /// Detaching the node from its parent drops every change recorded below it; a path without
        /// changes is ignored.
        /// </summary>
        protected void UnloadChanges(string cmPath)
        {
            TreeChangedNode chNode = TreeWalker.GetNodeForPath(cmPath, GetCurrentChangesTree()) as TreeChangedNode;

            if (chNode == null)
                return;

            string parentPath = WorkspacePath.GetParentDirectory(cmPath);

            TreeChangedNode chParentNode = TreeWalker.GetNodeForPath(parentPath, GetCurrentChangesTree()) as TreeChangedNode;

            chParentNode.RemoveChild(chNode);
        }

        /// <summary>
        /// The node must already be xlinked before it is marked as a checked-in xlink.
        /// </summary>
        protected void MarkXlinkAsCheckedIn(string cmpath)
        {
            TreeChangedNode chnode = ProcessTreeForNode(cmpath);

            CmAssert.AssertTrue(chnode.Xlinked, "Only an xlinked changed node can be set as checked-in");

            chnode.SetAsCheckedInXlink();
        }

        /// <summary>
        /// For example, revInfo with Id 42 and coBrId 7 gives a clone with Id -1, ParentId 42 and
        /// BranchId 7, owned by the current user.
        /// </summary>
        public static RevisionInfo CheckoutRevision(
            RevisionInfo revInfo,
            long coBrId)
        {
            RevisionInfo result = RevisionInfoCloner.CloneRevision(revInfo);
            result.Id = -1;
            result.ParentId = revInfo.Id;
            result.BranchId = coBrId;
            result.Owner = UserInfo.Get().GetCurrentSEID();
            return result;
        }

        /// <summary>
        /// Walks both trees one segment at a time, adding a changed node built from the base tree
        /// node wherever the changes tree has none. Returns the deepest changed node, and its base
        /// tree node through treeNode.
        /// </summary>
        TreeChangedNode ProcessTreeForNode(
            TreeChangedNode changedTree, object tree, string cmpath, out object treeNode)
        {
            // The root maps to the trees passed in, and nothing is created.
            if (cmpath == "/")
            {
                treeNode = tree;
                return changedTree;
            }

            string[] cmpathParts = cmpath.Split('/');

            for (int i = 1; i < cmpathParts.Length; i++)
            {
                string namePart = cmpathParts[i];

                TreeChangedNode nodeChanges = changedTree.GetChildByName(
                    namePart) as TreeChangedNode;

                object childTree = GetTreeChildByName(namePart, tree);

                // A segment before the last that is in neither tree throws; for /a/b this applies
                // to a.
                if (childTree == null && i < cmpathParts.Length - 1 &&
                    nodeChanges == null)
                    throw new Exception(string.Format("Can't find item {0} in tree",
                                                      DisplayErrorPath(cmpath)));

                // Existing changed nodes are reused, so repeated calls for one path create each
                // node once.
                if (nodeChanges == null)
                {
                    nodeChanges = BuildTreeChangedNodeFromTreeNode(childTree);
                    changedTree.AddChild(nodeChanges);
                }

                changedTree = nodeChanges;
                tree = childTree;
            }

            treeNode = tree;
            return changedTree;
        }

        /// <summary>
        /// Indexes live children (not Deleted, not MovedSrc) whose names were requested, using the
        /// path comparer; two live children with the same name would make Add throw.
        /// </summary>
        Dictionary<string, TreeChangedNode> GetChangedChildrenByNames(
            HashSet<string> names, TreeChangedNode node)
        {
            Dictionary<string, TreeChangedNode> result =
                new Dictionary<string, TreeChangedNode>(
                    PathHelper.GetPathComparer());

            if (!node.HasChildren)
                return result;

            foreach (TreeChangedNode changedNode in node.Children)
            {
                if (changedNode.Deleted)
                    continue;

                if (changedNode.MovedSrc)
                    continue;

                if (!names.Contains(changedNode.Name))
                    continue;

                result.Add(changedNode.Name, changedNode);
            }

            return result;
        }

        /// <summary>
        /// Recursively creates Added, checked-out nodes for each AddInfo and its Children; a null
        /// or empty list ends the recursion.
        /// </summary>
        void ProcessAddedNodes(TreeChangedNode node, IList infos)
        {
            if (infos == null || infos.Count == 0)
                return;

            // The cache holds the parent's live child names, so a clash with an existing child or
            // an earlier entry in the same list throws CmException.
            AddNodeCache checkCache = new AddNodeCache(node);

            foreach (AddInfo info in infos)
            {
                TreeChangedNode chNode = new TreeChangedNode(
                    info.Name, info.RevInfo,
                    TreeNodeStatus.Added);

                chNode.CheckedOut = true;
                chNode.ItemFSProtection = info.ItemFSProtection;

                checkCache.CheckDuplicatedChildren(chNode, node.Name);
                node.AddChildWithoutChecks(chNode);

                // Cached after adding, so later siblings in the same list are checked against it.
                checkCache.AddChildNodeToCache(chNode);

                // Children are built under the new node with a cache of their own.
                ProcessAddedNodes(chNode, info.Children);
            }
        }

        class AddNodeCache
        {
            Dictionary<string, TreeChangedNode> mChildCache;

            internal AddNodeCache(TreeChangedNode node)
            {
                mChildCache = BuildChildCache(node);
            }

            internal void CheckDuplicatedChildren(
                TreeChangedNode childNode, string parentName)
            {
                // Deleted nodes never count as duplicates.
                if (childNode.Status == TreeNodeStatus.Deleted)
                    return;

                if (!mChildCache.ContainsKey(childNode.Name))
                    return;

                throw new CmException(
                    "TREE_CANT_ADD_DUPLICATED_NAME",
                    childNode.Name,
                    parentName);
            }

            internal void AddChildNodeToCache(TreeChangedNode childNode)
            {
                mChildCache.Add(childNode.Name, childNode);
            }

            /// <summary>
            /// Deleted and move-source children are left out, so their names can be reused.
            /// </summary>
            Dictionary<string, TreeChangedNode> BuildChildCache(
                TreeChangedNode node)
            {
                Dictionary<string, TreeChangedNode> result =
                    new Dictionary<string, TreeChangedNode>();

                if (node.Children == null)
                    return result;

                foreach (TreeChangedNode childNode in node.Children)
                {
                    if (childNode.Deleted)
                        continue;

                    if (childNode.MovedSrc)
                        continue;

                    result.Add(childNode.Name, childNode);
                }

                return result;
            }
        }
    }
}
