/*
 * Keeps one workspace's two in-memory views in step: the workspace tree of loaded items and the
 * change tree of pending edits, both reached through WorkspaceTreeCache by the stored
 * WorkspaceInfo. Read-only queries take the tree's reader lock, read the internal change tree and
 * hand back clones, filtered trees or flags. Mutations take the writer lock and then update both
 * trees together: the change tree through inherited TreeOperations steps (Checkout, Delete, Move,
 * Add, Copy, Checkin), and the workspace tree through its Unsafe* methods. Removals, unloads and
 * moves finish by undoing structure changes that are no longer needed. They also drop the change
 * tree once its root is neither checked out nor has children.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.WkTree;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.Tree.Changes;
using Codice.CM.WorkspaceServer.Tree.Checkin;
using Codice.CM.WorkspaceServer.Tree.GameUI;

namespace Codice.CM.WorkspaceServer.Tree
{
    /// <summary>
    /// Binds the generic TreeOperations algorithms to a live workspace by overriding how change
    /// nodes are located, created and named from WorkspaceTreeNode objects.
    /// </summary>
    public class WorkspaceTreeOperations : TreeOperations
    {
        /// <summary>
        /// Used only to fetch this workspace's WorkspaceTree from WorkspaceTreeCache on every call
        /// and to convert between client paths and cm paths, so no tree reference is held between
        /// calls.
        /// </summary>
        protected WorkspaceInfo mWkInfo;

        internal WorkspaceTreeOperations(WorkspaceInfo wkInfo)
        {
            mWkInfo = wkInfo;
        }

        public override void CleanChanges()
        {
            // Runs without taking a lock here; CheckinOnWk calls it while already holding the
            // writer lock.
            WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).CleanChangesTree();
        }

        /// <summary>
        /// Determines whether this workpace has any change.
        /// </summary>
        public bool HasChanges()
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            wkTree.AcquireReaderLock();
            try
            {
                // Passing false reads the change tree as it is, so a workspace with no pending
                // changes yields null rather than an empty root.
                TreeChangedNode chgTree = wkTree.UnsafeGetInternalChangesTree(false);
                return chgTree != null;
            }
            finally
            {
                wkTree.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Determines whether a directory has or not changes
        /// </summary>
        public bool HasChangesInside(string fullPath)
        {
            // The client path is converted to a cm path rooted at "/" before the change tree is
            // searched, because change nodes are keyed by cm path.
            string cmPath = WorkspacePath.CmPathFromWorkspacePath(fullPath, mWkInfo.ClientPath);

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            wkTree.AcquireReaderLock();
            try
            {
                TreeChangedNode node = GetChangesTree(cmPath);

                if (node == null)
                    return false;

                // A directory whose own change node exists but has no child changes reports false,
                // so only changes below the path count.
                return node.HasChildren;
            }
            finally
            {
                wkTree.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Determines whether a changed element is checked out
        /// </summary>
        public bool IsCheckedOut(string fullPath)
        {
            string cmPath = WorkspacePath.CmPathFromWorkspacePath(fullPath, mWkInfo.ClientPath);

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            wkTree.AcquireReaderLock();
            try
            {
                TreeChangedNode node = GetChangesTree(cmPath);

                // A path with no change node is never checked out by this test, even if the
                // workspace tree holds a checked-out revision for it.
                return node != null && node.CheckedOut;
            }
            finally
            {
                wkTree.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Returns a change tree out of a workspace, having selected paths.
        /// </summary>
        public TreeChangedNode GetChangesTreeForPaths(
            string[] paths,
            bool bRecursive,
            bool bIgnoreErrors,
            out List<ItemError> ignoredErrors)
        {
            // Each client path maps one-to-one to a cm path at the same index before the shared
            // cm-path overload runs.
            string[] cmPaths = new string[paths.Length];

            for (int i = 0; i < paths.Length; i++)
            {
                cmPaths[i] = WorkspacePath.ClientToCM(paths[i], mWkInfo.ClientPath);
            }

            return GetChangesTreeForCmPaths(cmPaths, bRecursive, bIgnoreErrors, out ignoredErrors);
        }

        public TreeChangedNode GetWorkspaceChangesTree(string wkPaths)
        {
            string[] wkPathsArray = new string[1];
            // Always recursive and never ignoring errors; the errors list is discarded because
            // with errors not ignored it is not meant to be consulted.
            wkPathsArray[0] = WorkspacePath.ClientToCM(wkPaths, mWkInfo.ClientPath);

            List<ItemError> ignoreErrors;
            return GetChangesTreeForCmPaths(wkPathsArray, true, false, out ignoreErrors);
        }

        /// <summary>
        /// Get the change tree out of a given path in case that path has changed in any way
        /// </summary>
        public TreeChangedNode GetChangedNodeForPath(string wkPath)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            wkTree.AcquireReaderLock();
            try
            {
                string cmPath = WorkspacePath.ClientToCM(wkPath, mWkInfo.ClientPath);

                // The lookup runs under the reader lock, and the node is passed through
                // TreeChangedNodeCloner.CloneNode before being returned instead of handing out the
                // internal node.
                TreeChangedNode node = TreeWalker.GetNodeForPath(cmPath, GetCurrentChangesTree())
                    as TreeChangedNode;

                if (node == null)
                    return null;

                return Codice.Client.Common.TreeChangedNodeCloner.CloneNode(node);
            }
            finally
            {
                wkTree.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Returns null for an empty path array, for a workspace with no change tree, or when
        /// nothing matched; ignoredErrors is a fresh list in every case, including the early
        /// returns.
        /// </summary>
        public TreeChangedNode GetChangesTreeForCmPaths(
            string[] cmpaths,
            bool bRecursive,
            bool bIgnoreErrors,
            out List<ItemError> ignoredErrors)
        {
            ignoredErrors = new List<ItemError>();

            if (cmpaths.Length == 0)
                return null;

            TreeChangedNode chgTree;

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            wkTree.AcquireReaderLock();
            try
            {
                TreeChangedNode internalChangesTree = GetCurrentChangesTree();
                if (internalChangesTree == null)
                    return null;

                // Filtering uses the platform path comparer and comparison, so names match
                // case-insensitively wherever PathHelper says paths do.
                chgTree = BuildWorkspaceChangedTree.ForCmPaths(
                    cmpaths, bRecursive, internalChangesTree, bIgnoreErrors,
                    ignoredErrors,
                    PathHelper.GetPathComparer(),
                    PathHelper.GetPathComparison());
            }
            finally
            {
                wkTree.ReleaseReaderLock();
            }

            if (chgTree == null)
                return null;

            // Move references are filled after the reader lock is released, and only on the
            // filtered tree built for this call, not on the internal change tree.
            FillMoveReferences.Fill(chgTree);

            return chgTree;
        }

        protected internal override TreeChangedNode GetCurrentChangesTree()
        {
            // Takes no lock; callers are expected to hold the reader or writer lock while they use
            // the returned internal tree.
            return WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).
                UnsafeGetInternalChangesTree(false);
        }

        /// <summary>
        /// Get a change tree node by cm path
        /// </summary>
        private TreeChangedNode GetChangedNode(string cmpath)
        {
            // Takes no lock itself; its callers (LoadOnWk, UpdateFsProtectionOnWk and
            // ChangeRevisionType) already hold the writer lock.
            TreeChangedNode nodeToProcess =
                WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).
                    UnsafeGetInternalChangesTree(false);

            if (nodeToProcess == null)
                return null;

            // The root path maps straight to the change tree root, since splitting "/" would give
            // two empty parts.
            if (cmpath == "/")
                return nodeToProcess;

            char[] separators = { '/' };
            // For "/src/main.c" the parts are "", "src" and "main.c"; the walk starts at index 1
            // to skip the empty piece before the leading slash.
            string[] parts = cmpath.Split(separators, StringSplitOptions.None);

            for (int i = 1; i < parts.Length; i++)
            {
                nodeToProcess = nodeToProcess.GetChildByName(parts[i]) as TreeChangedNode;
                // Any missing step ends the walk with null, meaning the path has no change node
                // even if its ancestors do.
                if (nodeToProcess == null)
                    return null;
            }

            return nodeToProcess;
        }

        /// <summary>
        /// Returns an empty list rather than null when the workspace has no change tree.
        /// </summary>
        internal System.Collections.IList GetRevisionCheckouts()
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            wkTree.AcquireReaderLock();
            try
            {
                List<RevisionCheckoutInfo> result = new List<RevisionCheckoutInfo>();

                // The tree is fetched again from the cache inside the lock.
                TreeChangedNode chgTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).
                    UnsafeGetInternalChangesTree(false);

                if (chgTree == null)
                    return result;

                // The walk starts from the workspace's client path, so every reported wkPath is a
                // client path built by combining node names.
                FindCheckoutsOnTree(mWkInfo.ClientPath, chgTree, result);

                return result;
            }
            finally
            {
                wkTree.ReleaseReaderLock();
            }
        }

        public AddWorkspaceTreeNode AddOnWk(
            RepositoryInfo repInfo, AddInfo info, long coBrId, SEID owner)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            // The writer lock covers both the workspace tree update and the change tree update, so
            // readers never see an added node in one tree but not the other.
            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                AddWorkspaceTreeNode newWkNode = AddOnWkTree(
                    repInfo, info, coBrId, owner);

                // The change tree is updated after the workspace node is created, using the same
                // AddInfo converted to a cm path.
                AddOnChgTree(info);

                return newWkNode;
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        public void CreateXlink(
            string path, ClientXlink xlink, RevisionInfo xlinkRootRevision,
            int itemFsProtection, long workingBranchId)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                // The workspace tree receives a checked-out copy of the root revision on
                // workingBranchId, while the change tree receives the unmodified
                // xlinkRootRevision.
                CreateXlinkOnWkTree(
                    path, xlink, xlinkRootRevision, itemFsProtection, workingBranchId);

                CreateXlinkOnChgTree(path, xlink, xlinkRootRevision, itemFsProtection);
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        public void EditXlink(string path, ClientXlink xlink)
        {
            // The node is looked up before any lock is taken; a path that is missing or not an
            // xlink throws CANNOT_EDIT_XLINK.
            var wkNode = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).GetWorkspaceTree(path, false)
                as XlinkWorkspaceTreeNode;

            if (wkNode == null)
                throw new CmException("CANNOT_EDIT_XLINK", path);

            // Keeps the existing GUID and, if the incoming xlink carries no expansion rules, the
            // current rules, before the edit is applied.
            CopyExistingGuiAndRules(xlink, wkNode);

            // Goes through EditXlinkOnWk, which checks the xlink out in the change tree, unlike
            // EditXlinkWithoutCreatingChange below.
            EditXlinkOnWk(path, wkNode.RevInfo, xlink);
        }

        public void EditXlinkWithoutCreatingChange(string path, ClientXlink xlink)
        {
            var wkNode = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).GetWorkspaceTree(path, false)
                as XlinkWorkspaceTreeNode;

            if (wkNode == null)
                throw new CmException("CANNOT_EDIT_XLINK", path);

            CopyExistingGuiAndRules(xlink, wkNode);

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                // Only the workspace tree is edited; no change node is created or checked out.
                wkTree.EditXlink(path, wkNode.RevInfo, xlink);
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        public ClientXlink UpdateXlinkExpansionRules(string path, IList<ExpansionRule> newRules)
        {
            var wkNode = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).GetWorkspaceTree(path, false)
                as XlinkWorkspaceTreeNode;

            // Read-only xlinks are refused the same way as missing ones.
            if (wkNode == null || !wkNode.Xlink.Writable)
                throw new CmException("CANNOT_EDIT_XLINK", path);

            var newXlink = wkNode.Xlink.CloneClientXlink();

            // When the rule sets already match, the clone is returned and no edit or checkout
            // takes place.
            if (AreSameExpansionRules(newXlink.ExpansionRules, newRules))
                return newXlink;

            newXlink.ExpansionRules = newRules;

            EditXlinkOnWk(path, wkNode.RevInfo, newXlink);

            return newXlink;
        }

        public void SetXlinkWorkingExpansionRule(string path, ExpansionRule workingRule)
        {
            // Only non-user-defined rules may be set as the working rule; a user-defined rule
            // fails the assertion.
            CmAssert.AssertFalse(workingRule.bIsUserDefined);

            var wkNode = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).GetWorkspaceTree(path, false)
                as XlinkWorkspaceTreeNode;

            if (wkNode == null || !wkNode.Xlink.Writable)
                throw new CmException("CANNOT_EDIT_XLINK", path);

            // Returns early when the rule is already present, so repeating the call creates no
            // checkout.
            if (WorkingExpansionRuleSetter.ContainsExpansionRule(wkNode.Xlink.ExpansionRules,
                workingRule))
                return;

            var newXlink = wkNode.Xlink.CloneClientXlink();
            // WorkingExpansionRuleSetter builds the new rule list from the clone's rules and the
            // working rule; the node's own xlink is only replaced through EditXlinkOnWk.
            newXlink.ExpansionRules = WorkingExpansionRuleSetter.SetWorkingExpansionRule(
                newXlink.ExpansionRules, workingRule);

            EditXlinkOnWk(path, wkNode.RevInfo, newXlink);
        }

        public void UpdateXlinkExpansionRulesWithoutCreatingChange(
            string path, IList<ExpansionRule> newRules)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                // Unlike the other xlink editors, this lookup happens inside the writer lock
                // through the internal node accessor.
                var wkNode = wkTree.UnsafeGetInternalNode(path)
                    as XlinkWorkspaceTreeNode;

                if (wkNode == null || !wkNode.Xlink.Writable)
                    throw new CmException("CANNOT_EDIT_XLINK", path);

                if (AreSameExpansionRules(wkNode.Xlink.ExpansionRules, newRules))
                    return;

                var newXlink = wkNode.Xlink.CloneClientXlink();
                newXlink.ExpansionRules = newRules;

                // Updates the xlink on the internal workspace node in place and leaves the change
                // tree untouched.
                XlinkWorkspaceTreeNode.Update.UpdateXlink(wkNode, newXlink);
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        public void RebaseCheckedOutItemOnWk(string wkPath, RevisionInfo rev, long coBrId)
        {
            string cmPath = WorkspacePath.ClientToCM(wkPath, mWkInfo.ClientPath);

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                // The change tree is rebased first; the workspace node then receives the
                // checked-out form of rev on coBrId together with rev's size and hash.
                RebaseCheckedOutItem(cmPath, rev);

                wkTree.UnsafeUpdateExistingNodeRevisionAndLocalSizeHash(wkPath,
                    CheckoutRevision(rev, coBrId), rev.Size, rev.Hash);
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        public bool CheckoutOnWk(string path, long coBrId)
        {
            // The node is read outside the lock; a path not loaded in the workspace returns false
            // without touching either tree.
            WorkspaceTreeNode nodeToUpdate =
                WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).GetWorkspaceTree(path, false);

            if (nodeToUpdate == null)
                return false;

            return CheckoutOnWk(path, coBrId, nodeToUpdate.RevInfo);
        }

        public bool CheckoutOnWk(string path, long coBrId, RevisionInfo rev)
        {
            // An already checked-out revision returns false, so callers can tell a new checkout
            // from a no-op.
            if (rev.CheckedOut)
                return false;

            string cmPath = WorkspacePath.ClientToCM(path, mWkInfo.ClientPath);

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                // Marks the change tree node as checked out first, then stores the checked-out
                // revision on coBrId in the workspace tree, both under the same writer lock.
                Checkout(cmPath);

                RevisionInfo revisionToUpdate = CheckoutRevision(rev, coBrId);

                wkTree.UnsafeUpdateExistingNodeRevision(path, revisionToUpdate);
                return true;
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        /// <summary>
        /// Removes skipped names from the caller's childrenNames set. Returns clones of the
        /// checked-out workspace nodes whose names are full client paths. Names that are missing,
        /// have no revision or are already checked out come back in skippedNames.
        /// </summary>
        public List<WorkspaceTreeNode> CheckoutChildrenOnWk(
            string parentPath,
            HashSet<string> childrenNames,
            IWorkingBranchIdResolver coBrResolver,
            out List<string> skippedNames)
        {
            string parentCmPath = WorkspacePath.ClientToCM(parentPath, mWkInfo.ClientPath);

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                List<WorkspaceTreeNode> wkNodes = GetWkNodesToCheckout(
                    parentPath, childrenNames, wkTree, out skippedNames);

                // The parent's working branch is resolved once and reused for every child that is
                // not an xlink.
                long parentBranch = coBrResolver.GetWorkingBranchIdWithBranchExpansionByPath(parentPath);

                // After this loop childrenNames holds exactly the names of the nodes in wkNodes,
                // so the change tree only receives checkouts for them.
                foreach (string skippedName in skippedNames)
                    childrenNames.Remove(skippedName);

                // With nothing left to check out, wkNodes is empty and no change nodes are
                // created.
                if (childrenNames.Count == 0)
                    return wkNodes;

                List<TreeChangedNode> chgParents = ProcessTreeForChildren(
                    parentCmPath, childrenNames);

                // ProcessTreeForChildren returns change nodes for the named children, which are
                // flagged as checked out here.
                foreach (TreeChangedNode chgParent in chgParents)
                    chgParent.CheckedOut = true;

                for (int i = 0; i < wkNodes.Count; i++)
                {
                    WorkspaceTreeNode wkNode = wkNodes[i];

                    string itemPath = Path.Combine(parentPath, wkNode.Name);

                    // Xlink children resolve their own branch by their full path, since an xlink
                    // may point to another branch or repository.
                    long branch = XlinkWorkspaceTreeNode.IsXlinkWkNode(wkNode)
                        ? coBrResolver.GetWorkingBranchIdWithBranchExpansionByPath(itemPath)
                        : parentBranch;

                    // A -1 branch id means the resolver found none; UnsafeGetCheckoutBranchId then
                    // decides the branch or runs the checkout branch check.
                    if(branch == -1)
                        branch = UnsafeGetCheckoutBranchId(itemPath, branch, wkTree);

                    RevisionInfo co = TreeOperations.CheckoutRevision(wkNode.RevInfo, branch);
                    wkTree.UnsafeUpdateExistingNodeRevision(wkNode, co);

                    // The list entry is replaced by a clone named with the full item path, so
                    // callers never hold the internal node after the lock is released.
                    wkNodes[i] = Codice.Client.Common.WkTree.WorkspaceNodeCloner.CloneNode(wkNode, itemPath);
                }
                return wkNodes;
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        /// <summary>
        /// Example: names {a, b, c} where child a is checked out, b is a normal child and c does
        /// not exist gives checkouts [b] and skippedNames [a, c].
        /// </summary>
        static List<WorkspaceTreeNode> GetWkNodesToCheckout(
            string parentPath,
            HashSet<string> childrenNames,
            WorkspaceTree wkTree,
            out List<string> skippedNames)
        {
            skippedNames = new List<string>();
            List<WorkspaceTreeNode> checkouts = new List<WorkspaceTreeNode>(childrenNames.Count);

            WorkspaceTreeNode parentNode = wkTree.UnsafeGetNodeForPath(
                parentPath);

            // A missing or childless parent skips every requested name.
            if (parentNode == null || !parentNode.HasChildren)
            {
                skippedNames = childrenNames.ToList();
                return checkouts;
            }

            // Found names are tracked with the platform path comparer so that the final pass
            // matches names the same way as the rest of the workspace code.
            HashSet<string> foundParents = new HashSet<string>(
                PathHelper.GetPathComparer());

            // Look only for what the loops wants to checkout
            foreach (WorkspaceTreeNode child in parentNode.Children)
            {
                if (!childrenNames.Contains(child.Name))
                    continue;

                foundParents.Add(child.Name);

                // A child without revision info, such as a private item, or already checked out is
                // skipped rather than checked out again.
                if (child.RevInfo == null || child.RevInfo.CheckedOut)
                {
                    skippedNames.Add(child.Name);
                    continue;
                }

                checkouts.Add(child);

                if (checkouts.Count == childrenNames.Count)
                {
                    //Break if we found everything we needed.
                    break;
                }
            }

            // Any requested name not met among the children is reported as skipped too.
            foreach (string checkThis in childrenNames)
            {
                if (foundParents.Contains(checkThis))
                    continue;

                skippedNames.Add(checkThis);
            }

            return checkouts;
        }

        static long UnsafeGetCheckoutBranchId(string path, long brId, WorkspaceTree wkTree)
        {
            XlinkWorkspaceTreeNode wkXlink =
                wkTree.UnsafeGetInternalNode(path) as XlinkWorkspaceTreeNode;

            // For a missing node or a writable xlink, the -1 id is passed to
            // CheckoutBranchChecker.CheckCheckoutBranchId; a read-only xlink skips that check and
            // reports its own revision's branch.
            if (wkXlink == null || wkXlink.Xlink.Writable)
                CheckoutBranchChecker.CheckCheckoutBranchId(brId);

            return wkXlink.RevInfo.BranchId;
        }

        public void SetItemFSProtectionOnWk(string path, int itemFSProtection)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                WorkspaceTreeNode node = wkTree.UnsafeGetInternalNode(path);

                // Unlike UpdateFsProtectionOnWk, this also hands the protection to the base
                // SetItemFSProtection for the change tree.
                if (node == null)
                    throw new CmException("ISNOT_WK", path);

                WorkspaceTreeNode.Update.UpdateItemFsProtection(node, itemFSProtection);

                SetItemFSProtection(WorkspacePath.ClientToCM(path, mWkInfo.ClientPath), itemFSProtection);
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        public void RemoveOnWk(string path)
        {
            string cmPath = WorkspacePath.ClientToCM(path, mWkInfo.ClientPath);

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                // The change tree is updated before the workspace item is removed, because the
                // GameUI path in ApplyDeleteOnChgTree still reads the workspace node.
                ApplyDeleteOnChgTree(cmPath);
                wkTree.RemoveWorkspaceItem(cmPath);

                TreeChangedNode changeTree = wkTree.
                    UnsafeGetInternalChangesTree(false);

                if (changeTree == null)
                    return;

                // Structure changes are undone starting at the parent directory, which removes
                // change nodes that the deletion made redundant.
                UndoStructureChanges.FromCmPath<TreeChangedNode>(
                    WorkspacePath.GetParentDirectory(cmPath),
                    changeTree,
                    new UnsafeGetWorkspaceXlink(wkTree),
                    new UnsafeUpdateWorkspaceNodeRevisionAndFsProtection(
                        wkTree, TreeRevisionInfoCacheFactory.Get()),
                    PathHelper.GetPathComparison());

                // fix flag only for remove: There's no need to undo structure changes if
                // the node doesn't exist or we're sure that we don't have any structure change
                if (changeTree.CheckedOut || changeTree.HasChildren)
                    return;

                // An empty, not-checked-out root means no pending changes remain, so the internal
                // change tree is dropped and HasChanges then reports false.
                wkTree.UnsafeCleanInternalChangesTree();
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        public void RemoveChildrenOnWk(
            string parentPath,
            HashSet<string> childrenNames)
        {
            string parentCmPath = WorkspacePath.ClientToCM(parentPath, mWkInfo.ClientPath);

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                // As in RemoveOnWk, change nodes are built while the workspace nodes still exist,
                // and only then are the items removed.
                ApplyDeletesOnChgTree(parentCmPath, childrenNames);

                wkTree.RemoveWorkspaceItems(parentPath, childrenNames);

                TreeChangedNode changeTree = wkTree.
                    UnsafeGetInternalChangesTree(false);

                if (changeTree == null)
                    return;

                // Undo starts at the parent cm path, the common directory of all removed children.
                UndoStructureChanges.FromCmPath<TreeChangedNode>(
                    parentCmPath,
                    changeTree,
                    new UnsafeGetWorkspaceXlink(wkTree),
                    new UnsafeUpdateWorkspaceNodeRevisionAndFsProtection(
                        wkTree, TreeRevisionInfoCacheFactory.Get()),
                    PathHelper.GetPathComparison());

                // fix flag only for remove: There's no need to undo structure changes if
                // the node doesn't exist or we're sure that we don't have any structure change
                if (changeTree.CheckedOut || changeTree.HasChildren)
                    return;

                wkTree.UnsafeCleanInternalChangesTree();
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        void ApplyDeleteOnChgTree(string cmPath)
        {
            // Outside GameUI workspaces the base Delete records the deletion; GameUI workspaces
            // build a deleted subtree from the workspace node instead.
            if (!IsGameUIWorkspace())
            {
                Delete(cmPath);
                return;
            }

            TreeChangedNode changeTreeNode = ProcessTreeForNode(cmPath);

            WorkspaceTreeNode wkTreeNode =
                WorkspaceTreeCache.GetWorkspaceTree(mWkInfo)
                                  .UnsafeGetInternalNodeFromCmPath(cmPath);

            // The workspace node is read by cm path and must still be loaded at this point, which
            // fixes the call order in RemoveOnWk.
            DeletedChangedTreeBuilder.BuildDeletedItemChangedTree(wkTreeNode, changeTreeNode);
        }

        void ApplyDeletesOnChgTree(string parentCmPath, HashSet<string> childrenNames)
        {
            if (!IsGameUIWorkspace())
            {
                DeleteChildren(parentCmPath, childrenNames);
                return;
            }

            List<TreeChangedNode> changeTreeChildren = ProcessTreeForChildren(
                parentCmPath, childrenNames);

            foreach (TreeChangedNode changeTreeNode in changeTreeChildren)
            {
                WorkspaceTreeNode wkTreeNode = null;
                // Only directories get their workspace node looked up; files pass null to
                // BuildDeletedItemChangedTree.
                if (changeTreeNode.IsDirectory())
                {
                    wkTreeNode = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo)
                        .UnsafeGetInternalNodeFromCmPath(
                            WorkspacePath.CombineCmPath(parentCmPath, changeTreeNode.Name));
                }

                DeletedChangedTreeBuilder.BuildDeletedItemChangedTree(wkTreeNode, changeTreeNode);
            }
        }

        bool IsGameUIWorkspace()
        {
            return WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).IsGameUIWorkspace();
        }

        public void MoveOnWk(string srcPath, string dstPath)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                string srcCmPath = WorkspacePath.ClientToCM(srcPath, mWkInfo.ClientPath);
                string dstCmPath = WorkspacePath.ClientToCM(dstPath, mWkInfo.ClientPath);

                // The change tree move is recorded first, then the workspace tree is moved, both
                // with the cm paths computed above.
                Move(srcCmPath, dstCmPath);
                wkTree.Move(srcCmPath, dstCmPath);

                CleanStructureAfterMoving(
                    srcCmPath, dstCmPath, wkTree,
                    TreeRevisionInfoCacheFactory.Get());
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        public void MoveWithoutCreatingChangesOnWk(string srcPath, string dstPath)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                string srcCmPath = WorkspacePath.ClientToCM(srcPath, mWkInfo.ClientPath);
                string dstCmPath = WorkspacePath.ClientToCM(dstPath, mWkInfo.ClientPath);

                // The workspace tree moves first here; MoveWithoutCreatingChanges then adjusts the
                // change tree without recording a move.
                wkTree.Move(srcCmPath, dstCmPath);
                MoveWithoutCreatingChanges(srcCmPath, dstCmPath);
                CleanStructureAfterMoving(
                    srcCmPath, dstCmPath, wkTree,
                    TreeRevisionInfoCacheFactory.Get());
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        public void LoadOnWk(WorkspaceTreeNode newNode)
        {
            // The node's Name is treated as a client path, so callers pass the full workspace path
            // in it.
            string cmPath = WorkspacePath.ClientToCM(newNode.Name, mWkInfo.ClientPath);

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                TreeChangedNode chgNode = GetChangedNode(cmPath);

                // With no change node for the path, the workspace node is simply replaced and the
                // change tree stays untouched.
                if (chgNode == null)
                {
                    wkTree.UpdateNode(newNode);
                    return;
                }

                chgNode.UpdateRevisionInfo(newNode.RevInfo);
                chgNode.ItemFSProtection = newNode.ItemFsProtection;

                // A move destination also refreshes the revision on its move reference so both
                // ends of the move agree.
                if (chgNode.Status == TreeNodeStatus.MovedDst)
                {
                    chgNode.GetMoveReference().UpdateRevisionInfo(newNode.RevInfo);
                }

                // When the change tree holds a checkout that the incoming revision lacks,
                // newNode's revision is turned into a checkout on the previous node's branch,
                // which keeps both trees showing the item as checked out.
                if (chgNode.CheckedOut && !newNode.RevInfo.CheckedOut)
                {
                    WorkspaceTreeNode prevNode = wkTree.GetWorkspaceTree(newNode.Name, false);
                    WorkspaceTreeNode.Update.UpdateRevisionInfo(
                        newNode, CheckoutRevision(newNode.RevInfo, prevNode.RevInfo.BranchId));
                }

                // The xlink on the change node is refreshed whenever either side is an xlink,
                // including when a regular item replaces a former xlink.
                if (chgNode.Xlinked || XlinkWorkspaceTreeNode.IsXlinkWkNode(newNode))
                    chgNode.Xlink = XlinkWorkspaceTreeNode.GetXlink(newNode);

                wkTree.UpdateNode(newNode);
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        public void UpdateFsProtectionOnWk(string path, int fsProtection)
        {
            string cmPath = WorkspacePath.ClientToCM(path, mWkInfo.ClientPath);

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                WorkspaceTreeNode node = wkTree.UnsafeGetInternalNode(path);

                if (node == null)
                    throw new CmException("ISNOT_WK", path);

                WorkspaceTreeNode.Update.UpdateItemFsProtection(node, fsProtection);

                // The protection change is mirrored only into an existing change node; no change
                // node is created for it.
                TreeChangedNode changeNodeToProcess = GetChangedNode(cmPath);

                // There's no need to create a chgtree if there is no structure change
                if (changeNodeToProcess == null)
                    return;

                changeNodeToProcess.ItemFSProtection = fsProtection;
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        public void UnloadOnWk(string path)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                string cmPath = WorkspacePath.ClientToCM(path, mWkInfo.ClientPath);

                // Here the workspace item is removed before UnloadChanges, the opposite order to
                // RemoveOnWk, and no delete is recorded.
                wkTree.RemoveWorkspaceItem(cmPath);
                UnloadChanges(cmPath);

                TreeChangedNode chgNodeToUpdate = wkTree.
                    UnsafeGetInternalChangesTree(false);

                if (chgNodeToUpdate == null)
                    return;

                // Undoing from the parent directory drops change nodes that only existed to lead
                // to the unloaded item.
                UndoStructureChanges.FromCmPath<TreeChangedNode>(
                    WorkspacePath.GetParentDirectory(cmPath),
                    chgNodeToUpdate,
                    new UnsafeGetWorkspaceXlink(wkTree),
                    new UnsafeUpdateWorkspaceNodeRevisionAndFsProtection(
                        wkTree, TreeRevisionInfoCacheFactory.Get()),
                    PathHelper.GetPathComparison());

                // fix flag only for remove: There's no need to undo structure changes if
                // the node doesn't exist or we're sure that we don't have any structure change
                if (chgNodeToUpdate.CheckedOut || chgNodeToUpdate.HasChildren)
                    return;

                wkTree.UnsafeCleanInternalChangesTree();
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        public void CopyOnWk(WorkspaceTreeNode copiedWkNode)
        {
            string cmPath = WorkspacePath.ClientToCM(
                copiedWkNode.Name, mWkInfo.ClientPath);

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                // Name is a client path; the lookup decides between inserting a new node and
                // replacing an already loaded one.
                WorkspaceTreeNode replacedWkNode = wkTree.UnsafeGetInternalNode(copiedWkNode.Name);
                if (replacedWkNode == null)
                {
                    wkTree.UpdateNode(copiedWkNode);
                    // A fresh copy passes no previous revision and -2 as the previous protection
                    // to the base Copy.
                    Copy(cmPath, copiedWkNode.RevInfo, copiedWkNode.ItemFsProtection, null, -2);
                    return;
                }

                // Copying over a loaded path is only allowed for the same item id from the same
                // repository; anything else throws NotSupportedException.
                if (!IsSameItem(copiedWkNode, replacedWkNode))
                {
                    throw new NotSupportedException(
                        String.Format(
                            "The item {0}@{1} can't be copied on path '{2}' because the item {3}@{4} is already loaded on this path.",
                            copiedWkNode.RevInfo.ItemId, copiedWkNode.RepSpec, copiedWkNode.Name,
                            replacedWkNode.RevInfo.ItemId, replacedWkNode.RepSpec.ToDisplayString())
                        );
                }

                // The previous revision and protection are captured before the update so the base
                // Copy can record what was replaced.
                RevisionInfo prevRev = replacedWkNode.RevInfo;
                int prevItemFsProtection = replacedWkNode.ItemFsProtection;

                // The new revision is registered in the revision info cache for the replaced
                // node's repository, and the copied node's local info is applied.
                WorkspaceTreeNode.Update.UpdateRevisionAndLocalInfo(
                    replacedWkNode,
                    TreeRevisionInfoCacheFactory.Get().Add(replacedWkNode.RepSpec, copiedWkNode.RevInfo),
                    copiedWkNode.LocalInfo);

                Copy(cmPath, copiedWkNode.RevInfo, copiedWkNode.ItemFsProtection, prevRev, prevItemFsProtection);
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        public WorkspaceTreeNode[] CheckinOnWk(
            CheckinOperationData ciData,
            Codice.CM.Common.Tree.TreeNode ciResult,
            long ciCset,
            ClientXlink newXlinkTarget)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                WorkspaceTreeNode[] renamedNodes;

                // A full-workspace checkin clears the whole change tree; a partial one applies the
                // checkin result only under its base cm path.
                if (ciData.bIsFullWorkspaceCheckin)
                {
                    CleanChanges();
                }
                else
                {
                    string ciDataCmPath = WorkspacePath.CmPathFromWorkspacePath(
                        ciData.WorkspaceBasePath, mWkInfo.ClientPath);

                    Checkin(ciDataCmPath, ciData.ChangedTree, ciResult);
                }

                // Loaded workspace nodes are updated after the change tree, and the renamed nodes
                // this produces are returned to the caller.
                renamedNodes = UpdateLoadedWorkspaceNodes(ciData, ciResult);

                // EditXlinkOnWkAfterCheckin, reached from here, acquires the writer lock again
                // while this method still holds it.
                UpdateLoadedChangesetsAfterCheckin(ciData, ciCset, newXlinkTarget);

                return renamedNodes;
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        public void UpdateLocalTimestamps(
            List<FileWithContentUnchangedAndTimestampModified> fileTimestamps)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                foreach (FileWithContentUnchangedAndTimestampModified ft in
                         fileTimestamps)
                {
                    WorkspaceTreeNode wkNode = wkTree.UnsafeGetInternalNode(ft.Path);

                    // Paths no longer loaded, or nodes without local info, are skipped silently.
                    if (wkNode == null
                        || wkNode.LocalInfo == null)
                        continue;

                    // Only the modification time changes; size and hash are copied from the
                    // existing local info because the content is unchanged.
                    FileLocalInfo newLocalInfo = new FileLocalInfo(
                        ft.LastModifiedUtc, wkNode.LocalInfo.Size, wkNode.LocalInfo.Hash);

                    WorkspaceTreeNode.Update.UpdateLocalInfo(wkNode, newLocalInfo);
                }
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        WorkspaceTreeNode[] UpdateLoadedWorkspaceNodes(
            CheckinOperationData ciData,
            Codice.CM.Common.Tree.TreeNode ciResult)
        {
            var updater = new CheckinWorkspaceTreeUpdater(mWkInfo);
            return updater.UpdateCheckedInWorkspaceTree(ciData, ciResult);
        }

        void UpdateLoadedChangesetsAfterCheckin(
            CheckinOperationData ciData,
            long ciCset,
            ClientXlink newXlinkTarget)
        {
            // Full-workspace status is recomputed by comparing the base path with the client path
            // rather than read from ciData.bIsFullWorkspaceCheckin.
            bool bIsFullWorkspaceCheckin =
                PathHelper.IsSameCleanPath(mWkInfo.ClientPath, ciData.WorkspaceBasePath);

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            if (bIsFullWorkspaceCheckin)
            {
                wkTree.UpdateLoadedChangeset(ciCset);
                return;
            }

            WorkspaceTreeNode wkNode = wkTree.UnsafeGetInternalNode(ciData.WorkspaceBasePath);

            // A partial checkin only updates loaded changesets further when its base path is an
            // xlink and a new target is supplied.
            if (!XlinkWorkspaceTreeNode.IsXlinkWkNode(wkNode))
                return;

            if (newXlinkTarget == null)
                return;

            // The xlink is edited in the workspace tree directly, then again through
            // EditXlinkOnWkAfterCheckin, which checks it out and marks it as checked in.
            wkTree.EditXlink(ciData.WorkspaceBasePath, wkNode.RevInfo, newXlinkTarget);

            EditXlinkOnWkAfterCheckin(
                ciData.WorkspaceBasePath, wkNode.RevInfo, newXlinkTarget);
        }

        protected override ChangesRemover GetChangesRemover(string cmPath)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            // The mount point is only checked to exist; the remover always works on the whole
            // current change tree.
            MountPointWithPath mt = wkTree.GetMountPointFromCmPath(cmPath);

            CmAssert.AssertIsNotNull(mt,
                string.Format("ChangesRemover: The mount for the path {0} wan't found",
                    cmPath));

            return new ChangesRemover(GetCurrentChangesTree());
        }

        internal void GenerateStructureChange(string cmPath)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                // The returned change node is discarded; the call exists to create change nodes
                // along the path.
                ProcessTreeForNode(cmPath);
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        public void CleanStructureChanges()
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                TreeChangedNode chgTree = wkTree.UnsafeGetInternalChangesTree(false);
                if (chgTree == null)
                    return;

                // Only leaf nodes of the change tree are considered, collected breadth-first.
                List<TreeChangedNode> chgSheets = GetTreeChangedSheets(chgTree);

                if (chgSheets == null || chgSheets.Count == 0)
                    return;

                // The parent cache lets UndoStructureChanges climb from a leaf toward the root.
                var parentChanges = ParentNodeCache<Codice.Client.Commands.Tree.TreeChangedNode>.BuildFromTree(chgTree);

                IGetWorkspaceXlink getXlink =
                    new UnsafeGetWorkspaceXlink(wkTree);

                IUpdateWorkspaceNodeRevisionAndFsProtection updateRevInfo =
                    new UnsafeUpdateWorkspaceNodeRevisionAndFsProtection(
                        wkTree, TreeRevisionInfoCacheFactory.Get());

                foreach (TreeChangedNode chg in chgSheets)
                {
                    // It's labelled as normal, so it could have structure changes
                    if (!chg.Normal)
                        continue;

                    UndoStructureChanges.FromChgNode<Codice.Client.Commands.Tree.TreeChangedNode>(
                        chg, parentChanges, getXlink, updateRevInfo);

                    // After each undo the root is checked; once it is neither checked out nor has
                    // children, the tree is dropped and the loop stops.
                    if (chgTree.CheckedOut || chgTree.HasChildren)
                        continue;

                    wkTree.UnsafeCleanInternalChangesTree();
                    break;
                }
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        internal void ChangeRevisionTypeOnWk(string path, EnumRevisionType revType)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                WorkspaceTreeNode node = wkTree.UnsafeGetInternalNode(path);

                // The node must exist: a missing path fails here before the change tree is
                // touched.
                node.RevInfo.Type = revType;

                // The change tree node, if one exists, receives the same revision type through
                // ChangeRevisionType.
                ChangeRevisionType(WorkspacePath.ClientToCM(path, mWkInfo.ClientPath), revType);
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        protected override TreeChangedNode ProcessTreeForNode(string cmpath)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            // Passes true, unlike the readers, which pass false and handle a null tree; callers
            // use the returned node to build changes on it.
            TreeChangedNode internalChangesTree = wkTree.
                UnsafeGetInternalChangesTree(true);

            WorkspaceTreeNode wkTreeRoot = wkTree.UnsafeGetInternalRootNode();

            return ProcessTreeForNode(
                internalChangesTree, wkTreeRoot, cmpath);
        }

        protected override List<TreeChangedNode> ProcessTreeForChildren(
            string parentCmPath,
            HashSet<string> childrenNames)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            // Same source trees as ProcessTreeForNode, applied to a set of children under one
            // parent.
            TreeChangedNode internalChangesTree = wkTree.UnsafeGetInternalChangesTree(true);
            WorkspaceTreeNode wkTreeRoot = wkTree.UnsafeGetInternalRootNode();

            return ProcessTreeForChildren(
                internalChangesTree, wkTreeRoot, parentCmPath, childrenNames);
        }

        /// <summary>
        /// Depth-first walk that adds an entry for every checked-out change node, building each
        /// client path by combining node names down from the start path.
        /// </summary>
        void FindCheckoutsOnTree(
            string wkpath,
            TreeChangedNode node,
            List<RevisionCheckoutInfo> result)
        {
            string nodepath = Path.Combine(wkpath, node.Name);

            if (node.CheckedOut)
            {
                RevisionCheckoutInfo info = new RevisionCheckoutInfo();
                info.revInfo = node.RevInfo;
                info.wkPath = nodepath;

                // The repository spec is looked up per item because items under xlinks belong to
                // other repositories.
                info.repSpec = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).
                    GetRepSpecForItem(nodepath);

                result.Add(info);
            }

            if (!node.HasChildren)
                return;

            foreach (TreeChangedNode child in node.Children)
                FindCheckoutsOnTree(nodepath, child, result);
        }

        protected override string DisplayErrorPath(string cmpath)
        {
            // Error messages show client paths, converted with the workspace's directory
            // separator.
            return GetWorkspacePathFromCmPath(cmpath);
        }

        protected override object GetTreeChildByName(string name, object node)
        {
            WorkspaceTreeNode wkNode = node as WorkspaceTreeNode;

            return ChildByNameFinder.FindChildByName(name, wkNode);
        }

        protected override Dictionary<string, object> GetTreeChildrenByNames(
            HashSet<string> names, object node)
        {
            WorkspaceTreeNode wkNode = node as WorkspaceTreeNode;

            // Keys use the platform path comparer so callers can look children up with the same
            // case rules as elsewhere.
            Dictionary<string, object> result = new Dictionary<string, object>(
                PathHelper.GetPathComparer());

            if (!wkNode.HasChildren)
                return result;

            foreach (WorkspaceTreeNode child in wkNode.Children)
            {
                if (names.Contains(child.Name))
                    result.Add(child.Name, child);
            }

            return result;
        }

        protected override TreeChangedNode BuildTreeChangedNodeFromTreeNode(object treeNode)
        {
            WorkspaceTreeNode wkNode = treeNode as WorkspaceTreeNode;
            CmAssert.AssertIsNotNull(wkNode);
            return ChangedNodeBuilder.BuildFromWorkspaceTreeNode(wkNode);
        }

        internal void EditXlinkOnWk(string path, RevisionInfo rev, ClientXlink newXlink)
        {
            // Edits outside a checkin leave the xlink's checked-in mark unset.
            EditXlinkOnWk(path, rev, newXlink, false);
        }

        internal void EditXlinkOnWkAfterCheckin(string path, RevisionInfo rev, ClientXlink newXlink)
        {
            EditXlinkOnWk(path, rev, newXlink, true);
        }

        void EditXlinkOnWk(string path, RevisionInfo rev, ClientXlink newXlink, bool bIsAfterCheckin)
        {
            string cmPath = WorkspacePath.ClientToCM(path, mWkInfo.ClientPath);

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            WorkspaceTree.WriterLockInfo wkTreeLockInfo = wkTree.AcquireWriterLock();
            try
            {
                // The change tree is checked out before the workspace tree is edited, all under
                // one writer lock.
                Checkout(cmPath);

                if (bIsAfterCheckin)
                    MarkXlinkAsCheckedIn(cmPath);

                // The revision stored in the workspace tree is always checked out, on the
                // revision's own branch if it was not already.
                if (!rev.CheckedOut)
                    rev = CheckoutRevision(rev, rev.BranchId);

                wkTree.EditXlink(path, rev, newXlink);
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkTreeLockInfo);
            }
        }

        void CreateXlinkOnWkTree(string path, ClientXlink xlink, RevisionInfo xlinkRootRevision,
            int itemFsProtection, long brId)
        {
            var co = CheckoutRevision(xlinkRootRevision, brId);

            WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).CreateXlink(
                path, xlink, co, itemFsProtection);
        }

        void CreateXlinkOnChgTree(
            string path, ClientXlink xlink, RevisionInfo xlinkRootRevision, int fsProtection)
        {
            string parentPath = WorkspacePath.GetParentDirectory(
                WorkspacePath.ClientToCM(path, mWkInfo.ClientPath));

            // Change nodes down to the parent directory are created, and the new xlink is attached
            // there as an added, checked-out child.
            var node = ProcessTreeForNode(parentPath);

            var chgNode = new TreeChangedNode(xlink.Name,
                xlinkRootRevision,
                TreeNodeStatus.Added);

            chgNode.ItemFSProtection = fsProtection;
            chgNode.Xlink = xlink;
            chgNode.CheckedOut = true;

            node.AddChild(chgNode);
        }

        bool AreSameExpansionRules(IList<ExpansionRule> currentRules, IList<ExpansionRule> newRules)
        {
            // Two null lists are equal; a null list never equals a non-null one.
            if (currentRules == null)
                return newRules == null;

            if (newRules == null)
                return false;

            if (currentRules.Count != newRules.Count)
                return false;

            // Order does not matter: current [r1, r2] and new [r2, r1] have equal counts and each
            // new rule is contained, so the result is true.
            foreach (var rule in newRules)
            {
                if(!WorkingExpansionRuleSetter.ContainsExpansionRule(currentRules, rule))
                    return false;
            }

            return true;
        }

        AddWorkspaceTreeNode AddOnWkTree(
            RepositoryInfo repInfo,
            AddInfo info,
            long coBrId,
            SEID owner)
        {
            // The parent directory is derived from the added item's client path and must be
            // non-empty, as CheckForEmptyStringParam enforces.
            string parentPath = Path.GetDirectoryName(info.Name);
            CmAssert.CheckForEmptyStringParam(parentPath);

            WorkspaceTreeNode clonedNode =
                WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).CreateTreeNodes(
                repInfo, info, coBrId, owner);

            AddWorkspaceTreeNode result = new AddWorkspaceTreeNode(parentPath, clonedNode);
            return result;
        }

        void AddOnChgTree(AddInfo info)
        {
            // The change tree takes the cm form of the same path the workspace tree received.
            string cmpath = WorkspacePath.ClientToCM(info.Name, mWkInfo.ClientPath);
            Add(cmpath, info);
        }

        static void CleanStructureAfterMoving(
            string srcCmPath,
            string dstCmPath,
            WorkspaceTree unsafeWkTree,
            IWorkspaceRevisionInfoCache wkRevInfoCache)
        {
            string srcParentCmPath = WorkspacePath.GetParentDirectory(srcCmPath);
            string dstParentCmPath = WorkspacePath.GetParentDirectory(dstCmPath);

            TreeChangedNode changeTree = unsafeWkTree.
                UnsafeGetInternalChangesTree(false);

            if (changeTree == null)
                return;

            IGetWorkspaceXlink getXlink = new UnsafeGetWorkspaceXlink(unsafeWkTree);

            IUpdateWorkspaceNodeRevisionAndFsProtection updateRevInfo =
                new UnsafeUpdateWorkspaceNodeRevisionAndFsProtection(unsafeWkTree, wkRevInfoCache);

            StringComparison pathComp = PathHelper.GetPathComparison();

            // For a move within one directory, such as /a/x to /a/y, only /a is processed;
            // otherwise the destination parent is processed before the source parent.
            if (!PathHelper.IsSamePath(srcParentCmPath, dstParentCmPath))
            {
                UndoStructureChanges.FromCmPath<TreeChangedNode>(
                    dstParentCmPath, changeTree, getXlink, updateRevInfo, pathComp);
            }

            UndoStructureChanges.FromCmPath<TreeChangedNode>(
                srcParentCmPath, changeTree, getXlink, updateRevInfo, pathComp);

            // fix flag only for move: There's no need to undo structure changes if
            // the node doesn't exist or we're sure that we don't have any structure change
            if (changeTree.CheckedOut || changeTree.HasChildren)
                return;

            // Drops the change tree when the undo left its root empty and not checked out.
            unsafeWkTree.UnsafeCleanInternalChangesTree();
        }

        string GetWorkspacePathFromCmPath(string cmPath)
        {
            return WorkspacePath.GetWorkspacePathFromCmPath(
                mWkInfo.ClientPath, cmPath, GetDirSep(mWkInfo));
        }

        static char GetDirSep(WorkspaceInfo wkInfo)
        {
            // The separator is cached in a static field, so it is computed from the first
            // workspace that calls this and then reused by every instance.
            if (mDirSep == MDIRSEP_NOT_INITIALIZED)
                mDirSep = WorkspacePath.GetDirectorySeparator(wkInfo.ClientPath);

            return mDirSep;
        }

        void ChangeRevisionType(string cmPath, EnumRevisionType revType)
        {
            TreeChangedNode node = GetChangedNode(cmPath);

            if (node == null)
                return;

            // Setting the type on the change node is enough for unmoved items.
            node.RevInfo.Type = revType;

            if (!node.Moved)
                return;

            node.RevInfo.Type = revType;
            // For a moved item the type is also copied to the other end of the move so both nodes
            // stay consistent.
            node.GetMoveReference().RevInfo.Type = revType;
        }

        static List<TreeChangedNode> GetTreeChangedSheets(TreeChangedNode chgTree)
        {
            List<TreeChangedNode> tcSheets = new List<TreeChangedNode>();

            TreeChangedNode tc = chgTree;
            // A null tree yields an empty list.
            if (tc == null)
                return tcSheets;

            Queue<TreeChangedNode> branches = new Queue<TreeChangedNode>();
            branches.Enqueue(tc);

            while (branches.Count > 0)
            {
                tc = branches.Dequeue();
                // A childless node is a leaf; a single-node tree returns just the root.
                if (!tc.HasChildren)
                {
                    tcSheets.Add(tc);
                    continue;
                }

                foreach (TreeChangedNode child in tc.Children)
                {
                    branches.Enqueue(child);
                }
            }
            return tcSheets;
        }

        public void CheckIsUnderModifiableXlink(string wkPath, HashSet<string> modifiableXlinkCache)
        {
            // Results are cached per parent directory, so sibling items checked after the first
            // skip the xlink lookup.
            string parentWkPath = PathHelper.GetParentPath(wkPath);

            //the most common case is that the parent is in the cache, so we don't check softlocks
            if (modifiableXlinkCache.Contains(parentWkPath))
                return;

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);
            wkTree.AcquireReaderLock();

            try
            {
                // Inspects each xlink above the path; read-only or unresolved xlinks always throw.
                var xlinksParentWkNodes = wkTree.UnsafeGetXlinksParentsOf(wkPath);
                foreach (var node in xlinksParentWkNodes)
                {
                    if (!node.Xlink.Writable)
                        throw new CmClientException("CANNOT_DO_CHANGE_READONLY_XLINK");

                    if (node.Xlink.IsUnresolved)
                        throw new CmClientException("CANNOT_DO_CHANGE_UNRESOLVED_XLINK");

                    // A writable xlink that is not checked out does not decide anything, so the
                    // loop moves to the next xlink.
                    if (!node.RevInfo.CheckedOut)
                        continue;

                    var xlinkChgNode = TreeWalker.GetNodeForPath(
                        WorkspaceNodeOperations.GetCmPath(node),
                        wkTree.UnsafeGetInternalChangesTree(false)) as TreeChangedNode;

                    if (xlinkChgNode == null || !xlinkChgNode.Xlinked)
                        continue;

                    // A checked-out xlink whose target is unchanged, or one already marked as
                    // checked in, makes the parent modifiable and ends the check.
                    if (!XlinkChangedChecker.IsTargetChanged(xlinkChgNode.Xlink, node.Xlink))
                    {
                        modifiableXlinkCache.Add(parentWkPath);
                        return;
                    }

                    if (xlinkChgNode.IsCheckedInXlink)
                    {
                        modifiableXlinkCache.Add(parentWkPath);
                        return;
                    }

                    // A checked-out xlink with an edited, not checked-in target blocks changes
                    // below it.
                    throw new CmClientException("CANNOT_DO_CHANGE_EDITED_XLINK");
                }
            }
            finally
            {
                wkTree.ReleaseReaderLock();
            }

            // To indicate no xlink parent, avoiding subsequent calls. If we have xlink parents,
            // at this moment none of them is modifiable.
            modifiableXlinkCache.Add(parentWkPath);
        }

        public void CheckRepositoryLoadedInsideItself(string wkPath, ClientXlink xlink)
        {
            string cmPath = WorkspacePath.ClientToCM(wkPath, mWkInfo.ClientPath);

            var parents = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo)
                .GetMountPointsParentsOfFromRootToBottom(cmPath);

            // Walks the mount points from the root down; any mount with the same repository spec
            // as the new xlink throws, since that would load a repository inside itself.
            foreach (var parent in parents)
            {
                if (!parent.RepSpec.Equals(xlink.RepSpec))
                    continue;

                throw new RepositoryLoadedInsideItselfException(xlink.RepSpec, cmPath, parent.MountPath);
            }
        }

        bool IsSameItem(WorkspaceTreeNode copiedWkNode, WorkspaceTreeNode replacedWkNode)
        {
            return copiedWkNode.RevInfo.ItemId == replacedWkNode.RevInfo.ItemId
                   && copiedWkNode.RepSpec.Equals(replacedWkNode.RepSpec);
        }

        static void CopyExistingGuiAndRules(ClientXlink xlink, XlinkWorkspaceTreeNode wkNode)
        {
            // The GUID is always taken from the existing xlink, whatever the incoming xlink
            // carried.
            xlink.GUID = wkNode.Xlink.GUID;

            // Rules are copied only when the incoming xlink has none and the existing one has
            // some, and they go into a new list rather than sharing the existing one.
            if (xlink.ExpansionRules != null ||
                wkNode.Xlink.ExpansionRules == null)
                return;

            xlink.ExpansionRules = new List<ExpansionRule>(wkNode.Xlink.ExpansionRules);
        }

        /// <summary>
        /// 'A' marks the separator as not yet computed until GetDirSep first runs.
        /// </summary>
        static char MDIRSEP_NOT_INITIALIZED = 'A';
        static char mDirSep = MDIRSEP_NOT_INITIALIZED;
    }
}
