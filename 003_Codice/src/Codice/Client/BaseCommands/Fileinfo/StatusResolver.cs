/*
 * Answers pending-change questions for workspace paths from the workspace's internal changes tree.
 * The first query takes a read lock on the workspace tree and holds it, together with the tree,
 * until Close, so Close must follow the last query. Controlled items get a status text built from
 * their change flags. Paths missing from the tree can be checked against deleted children.
 */
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Fileinfo
{
    internal class StatusResolver
    {
        internal StatusResolver(WorkspaceInfo wkInfo)
        {
            mWkInfo = wkInfo;
        }

        /// <summary>
        /// An added node stops at "added". Otherwise checked-out and moved are joined with commas,
        /// and then replaced or copied, checked in that order, end the text. A node that is checked
        /// out, moved and copied gives "checked-out,moved,copied"; one that is both replaced and
        /// copied shows only replaced. A node with none of these flags, or no node at all, is
        /// "controlled".
        /// </summary>
        internal string GetStatusForControlledItem(string cmpath)
        {
            Initialize();

            TreeChangedNode node = TreeWalker.GetNodeForPath(
                cmpath, mChangedTree) as TreeChangedNode;

            if (node == null)
                return CONTROLLED;

            if (node.Added)
                return ADDED;

            string result = string.Empty;
            if (node.CheckedOut)
                result = ConcatStatus(result, CHECKEDOUT);
            if (node.Moved)
                result = ConcatStatus(result, MOVED);
            if (node.Replaced)
                return ConcatStatus(result, REPLACED);
            if (node.Copied)
                return ConcatStatus(result, COPIED);

            if (result == string.Empty)
                return CONTROLLED;

            return result;
        }

        /// <summary>
        /// Splits "/a/b" into "", "a" and "b", and walks from the first name. Changed children are
        /// followed while they exist; at the first missing name, a deleted child with that name is
        /// sought. If it is found at the last name, its revision is returned. If it is found higher
        /// up, the path counts as deleted through that ancestor and revInfo stays null. A path
        /// walked fully through changed nodes is reported as not deleted.
        /// </summary>
        internal bool IsDeleted(string cmpath, out RevisionInfo revInfo)
        {
            Initialize();

            revInfo = null;
            if (mChangedTree == null)
                return false;

            if (string.IsNullOrEmpty(cmpath))
                return false;

            if (cmpath == "/")
                return false;

            string[] names = cmpath.Split('/');
            TreeChangedNode lastFoundChild = mChangedTree;

            for (int i = 1; i < names.Length; i++)
            {
                TreeChangedNode nextNode = lastFoundChild.GetChildByName(
                    names[i]) as TreeChangedNode;

                if (nextNode != null)
                {
                    lastFoundChild = nextNode;
                    continue;
                }

                nextNode = GetDeleteChild(names[i], lastFoundChild);

                if (nextNode == null)
                    return false;

                if (i == names.Length - 1)
                    revInfo = nextNode.RevInfo;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Does nothing before the first query, so calling it twice, or without any query, releases
        /// no lock.
        /// </summary>
        internal void Close()
        {
            if (!mbInitialized)
                return;

            IWorkspaceTreeHandler wkTreeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            wkTreeHandler.ReleaseReaderLock(mWkInfo);

            mChangedTree = null;
            mbInitialized = false;
        }

        void Initialize()
        {
            if (mbInitialized)
                return;

            IWorkspaceTreeHandler wkTreeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            wkTreeHandler.AcquireReaderLock(mWkInfo);
            // If reading the tree fails, the lock is released at once, because Close releases it
            // only after a successful initialization.
            try
            {
                mChangedTree = wkTreeHandler.UnsafeGetInternalChangesTree(mWkInfo);
                mbInitialized = true;
            }
            catch
            {
                wkTreeHandler.ReleaseReaderLock(mWkInfo);
                throw;
            }
        }

        string ConcatStatus(string total, string status)
        {
            if (string.IsNullOrEmpty(total))
                return status;

            return total + "," + status;
        }

        TreeChangedNode GetDeleteChild(string name, TreeChangedNode node)
        {
            return FindChangedNode.GetRawChildByNameAndStatus<TreeChangedNode>(
                node, name, TreeNodeStatus.Deleted, PathHelper.GetPathComparison());
        }

        bool mbInitialized;

        TreeChangedNode mChangedTree;
        WorkspaceInfo mWkInfo;

        internal const string PRIVATE = "private";
        internal const string DELETED = "deleted";

        const string ADDED = "added";
        const string MOVED = "moved";
        const string COPIED = "copied";
        const string REPLACED = "replaced";
        const string CHECKEDOUT = "checked-out";
        const string CONTROLLED = "controlled";
    }
}
