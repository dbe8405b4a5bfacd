/*
 * Finds copied files that changed on disk without a checkout, checks them out, and marks their
 * changed-tree nodes as checked out. GetCopiedLocallyChanged collects the local paths through a
 * breadth-first walk. PromoteChanges then runs the checkout before the marking. If a trigger
 * fails, the exception is rethrown there and no node is marked. The workspace tree handler is
 * fetched from the connection when the instance is built, so a connection must already exist then.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.Client.Common;
using Codice.CM.Common.Tree;

using Codice.Utils;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands.CheckIn
{
    internal class LocalChangesPromoter
    {
        internal LocalChangesPromoter(
            WorkspaceInfo wkInfo, string wkBasePath)
        {
            mWorkspaceInfo = wkInfo;
            mWorkspaceBasePath = wkBasePath;
        }

        internal void PromoteChanges(
            string[] locallyChanged, TreeChangedNode changedTree)
        {
            CheckoutLocallyChanged(mWorkspaceInfo, locallyChanged);

            SetLocallyChangedAsCheckedout(locallyChanged, changedTree);
        }

        internal string[] GetCopiedLocallyChanged(TreeChangedNode changedTree)
        {
            // Null input returns null rather than an empty array. Any other tree returns an array,
            // which may be empty.
            if (changedTree == null)
                return null;

            List<string> locallyChanged = new List<string>();
            Queue<TreeChangedNode> nodes = new Queue<TreeChangedNode>();
            nodes.Enqueue(changedTree);

            while (nodes.Count > 0)
            {
                TreeChangedNode node = nodes.Dequeue();
                AddCopiedLocallyChanged(node, locallyChanged);

                if (!node.HasChildren)
                    continue;

                foreach (TreeChangedNode child in node.Children)
                    nodes.Enqueue(child);
            }

            return locallyChanged.ToArray();
        }

        void AddCopiedLocallyChanged(
            TreeChangedNode node, List<string> locallyChanged)
        {
            // Only copied nodes that are not yet checked out, not directories and not xlinked are
            // candidates.
            if (!node.Copied ||
                node.CheckedOut || node.IsDirectory() || node.Xlinked)
                return;

            string localPath = node.GetClientPath(mWorkspaceBasePath);
            WorkspaceTreeNode wkNode = GetWorkspaceTreeNode(localPath);

            // The disk file is compared with the stored local info. Unchanged files stay as plain
            // copies.
            if (!ChangedFileChecker.IsChanged(
                    wkNode.LocalInfo,
                    localPath,
                    mWorkspaceInfo.IsDynamic,
                    false))
                return;

            locallyChanged.Add(localPath);
        }

        void CheckoutLocallyChanged(
            WorkspaceInfo wkInfo,
            string[] locallyChanged)
        {
            CheckoutCmdImpl checkout = new CheckoutCmdImpl(null);

            WkTriggerResult coResult = checkout.CheckOut(
                wkInfo, locallyChanged, null, 
                CheckoutModifiers.SkipInputChecks);

            // An after-trigger failure is rethrown, which stops PromoteChanges before
            // SetLocallyChangedAsCheckedout runs.
            if (coResult.HasTriggerFailed)
                throw coResult.AfterTriggerException;
        }

        void SetLocallyChangedAsCheckedout(
            string[] locallyChanged,
            TreeChangedNode changedTree)
        {
            if (locallyChanged == null ||
                locallyChanged.Length == 0)
                return;

            // Turn paths to cm format, so we can compare them with changedTree
            string[] locallyChangedInCmFormat =
                new string[locallyChanged.Length];

            for (int i = 0; i < locallyChanged.Length; i++)
                locallyChangedInCmFormat[i] = WorkspacePath.ClientToCM(
                    locallyChanged[i],
                    mWorkspaceBasePath);

            // Nodes for these paths are located in the changed tree using the platform's path
            // comparer.
            IList<TreeChangedNode> nodesToBeCheckedOut =
                Codice.CM.Common.Tree.FindChangedNode.GetAlternativesForCmPaths(
                    locallyChangedInCmFormat,
                    changedTree,
                    PathHelper.GetPathComparer());

            foreach (TreeChangedNode node in nodesToBeCheckedOut)
            {
                // Only copied nodes that are not already checked out are marked; other matches are
                // left unchanged.
                if (!node.Copied || node.CheckedOut)
                    continue;

                node.CheckedOut = true;
            }
        }

        WorkspaceTreeNode GetWorkspaceTreeNode(string path)
        {
            return mTreeHandler.GetWorkspaceTree(mWorkspaceInfo, path, false);
        }

        readonly WorkspaceInfo mWorkspaceInfo;
        readonly string mWorkspaceBasePath;
        readonly IWorkspaceTreeHandler mTreeHandler =
            CmConnection.Get().GetWorkspaceTreeHandler();
    }
}
