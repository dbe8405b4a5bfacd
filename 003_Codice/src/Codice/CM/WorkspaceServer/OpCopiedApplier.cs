/*
 * Applies a batch of copied workspace tree nodes in two phases: first it validates every
 * destination and checks out the folders that will receive the copies, then it copies each node on
 * the workspace tree. Validation resolves the working branch for each path. The resolver's branch
 * cache is enabled for that whole phase and disabled afterwards, even when a check throws. The
 * directory separator taken from the first node is kept in a field and used later when parent
 * folders are collected and checked out. The prerequisite phase must therefore run before either
 * of those steps.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.WorkspaceServer.Tree;

namespace Codice.CM.WorkspaceServer
{
    internal class OpCopiedApplier
    {
        /// <summary>
        /// Builds the tree operations from the workspace info; the other constructor takes them
        /// ready-made.
        /// </summary>
        internal OpCopiedApplier(
            WorkspaceInfo wkInfo,
            IWorkingBranchIdResolver coBranchResolver)
            : this(new WorkspaceTreeOperations(wkInfo),
                   coBranchResolver)
        {
        }

        internal OpCopiedApplier(
            WorkspaceTreeOperations wkTreeOp,
            IWorkingBranchIdResolver coBranchResolver)
        {
            mCoBranchResolver = coBranchResolver;
            mWkTreeOp = wkTreeOp;
        }

        internal void Apply(
            IList<WorkspaceTreeNode> copiedWkNodes)
        {
            CmAssert.CheckForNullParams(copiedWkNodes);

            // An empty batch does nothing and never touches the branch cache, so the first node
            // below always exists.
            if (copiedWkNodes.Count == 0)
                return;

            // Every check and parent checkout finishes before the first copy, so a failing check
            // stops the batch before any node is copied.
            PerformCopyPrerequisites(copiedWkNodes);

            DoCopy(copiedWkNodes);
        }

        void PerformCopyPrerequisites(
            IList<WorkspaceTreeNode> copiedWkNodes)
        {
            mCoBranchResolver.EnableResolvedBranchCache();
            try
            {
                // The separator is taken from the first node only and then used for every path in
                // the batch.
                mDirectorySeparatorChar = PathHelper.GetDirectorySeparatorChar(copiedWkNodes[0].Name);

                // RootsParentsWithSlash: the folders where the copied root nodes
                // are located, which need to be checked out
                IList<string> copiedRootsParentsWithSlash = new List<string>();

                CheckCopied(copiedWkNodes, copiedRootsParentsWithSlash);

                DoParentsNeededCheckouts(copiedRootsParentsWithSlash);
            }
            finally
            {
                mCoBranchResolver.DisableResolverdBranchCache();
            }
        }

        void CheckCopied(IList<WorkspaceTreeNode> copiedWkNodes,
            IList<string> copiedRootsParentsWithSlash)
        {
            // One set is passed to every xlink check in the loop, so all nodes of the batch share
            // it.
            HashSet<string> pathXlinkTransformations = new HashSet<string>();

            for (int i = 0; i < copiedWkNodes.Count; i++)
            {
                string newPath = copiedWkNodes[i].Name;
                mWkTreeOp.CheckIsUnderModifiableXlink(newPath, pathXlinkTransformations);

                long coId = mCoBranchResolver.GetWorkingBranchIdWithBranchExpansionByPath(newPath);
                // A branch id that fails this check stops the batch here, before any checkout or
                // copy.
                CheckoutBranchChecker.CheckCheckoutBranchId(coId);

                AddRootCopiedParent(newPath, copiedRootsParentsWithSlash);
            }
        }

        void DoParentsNeededCheckouts(IList<string> copiedRootsParentsWithSlash)
        {
            foreach (string path in copiedRootsParentsWithSlash)
            {
                string pathWoutSlash = PathHelper.RemoveLastSlash(path, mDirectorySeparatorChar);
                // Parents already checked out are skipped; the rest are checked out on their
                // resolved working branch once that id passes the same check used for the nodes.
                if (mWkTreeOp.IsCheckedOut(pathWoutSlash))
                    continue;

                long coId = mCoBranchResolver.GetWorkingBranchIdWithBranchExpansionByPath(pathWoutSlash);
                CheckoutBranchChecker.CheckCheckoutBranchId(coId);
                mWkTreeOp.CheckoutOnWk(pathWoutSlash, coId);
            }
        }

        void DoCopy(IList<WorkspaceTreeNode> copiedWkNodes)
        {
            foreach (WorkspaceTreeNode copiedWkNode in copiedWkNodes)
                mWkTreeOp.CopyOnWk(copiedWkNode);
        }

        /// <summary>
        /// Keeps the list minimal: a path under a listed parent adds nothing, and a new parent
        /// replaces any entries it prefixes. For example, with "/a/b/" listed, copying "/a/b/c"
        /// adds nothing, while copying "/a/d" adds "/a/" and removes "/a/b/".
        /// </summary>
        void AddRootCopiedParent(string path,
            IList<string> copiedRootsParentsWithSlash)
        {
            // Already covered by an added parent, no need to add it again
            foreach (string parentPath in copiedRootsParentsWithSlash)
                if (StartWith(path, parentPath))
                    return;

            // The trailing separator keeps the prefix test on whole folder names, so "/a/" does
            // not match "/ab/c".
            string newPath = PathHelper.GetPathWithSlash(
                System.IO.Path.GetDirectoryName(path),
                mDirectorySeparatorChar);

            // Remove the parents which have this path as a prefix
            for (int i = copiedRootsParentsWithSlash.Count - 1; i >= 0; i--)
            {
                // Walks backwards so RemoveAt does not shift entries not yet visited.
                if (!StartWith(copiedRootsParentsWithSlash[i], newPath))
                    continue;

                copiedRootsParentsWithSlash.RemoveAt(i);
            }

            copiedRootsParentsWithSlash.Add(newPath);
        }

        bool StartWith(string path, string pathWithSlash)
        {
            // Case is ignored only on case-insensitive file systems; the null culture means the
            // current culture is used for the comparison.
            return path.StartsWith(pathWithSlash, PathHelper.IsCaseInsensitiveFs(), null);
        }

        readonly IWorkingBranchIdResolver mCoBranchResolver;
        readonly WorkspaceTreeOperations mWkTreeOp;

        /// <summary>
        /// Set at the start of each prerequisite phase and read by AddRootCopiedParent and
        /// DoParentsNeededCheckouts.
        /// </summary>
        char mDirectorySeparatorChar;
    }
}
