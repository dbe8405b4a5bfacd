/*
 * Holds the three parallel nodes visited at one level of a checkin walk: the result node, the
 * workspace node and the changed node. Child lookups build cached finders on first use, and Clear
 * drops them so their caches can be freed once the level's children have been matched.
 */
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.WorkspaceServer.Tree.Checkin
{
    internal class CheckinNodes
    {
        internal TreeNode Result;
        internal WorkspaceTreeNode WkNode;
        internal TreeChangedNode Changed;

        internal CheckinNodes(
            TreeNode result,
            WorkspaceTreeNode wkNode,
            TreeChangedNode changed)
        {
            Result = result;
            WkNode = wkNode;
            Changed = changed;
        }

        internal WorkspaceTreeNode FindWkChild(string name)
        {
            // Built from WkNode on first use and reused afterwards, so replacing WkNode later does
            // not refresh the finder.
            if (mWksTreeFinder == null)
                mWksTreeFinder = new CachedWorkspaceTreeNodeFinder(WkNode);

            return mWksTreeFinder.FindChild(name);
        }

        internal TreeChangedNode FindChangedChild(TreeNode node)
        {
            if (mChangedNodeFinder == null)
                mChangedNodeFinder = new CachedTreeChangedNodeFinder(Changed);

            return mChangedNodeFinder.FindChildByName(node);
        }

        /// <summary>
        /// After Clear, the next lookup builds a new finder.
        /// </summary>
        internal void Clear()
        {
            if (mChangedNodeFinder != null)
            {
                mChangedNodeFinder.ClearCache();
                mChangedNodeFinder = null;
            }

            if (mWksTreeFinder == null)
                return;

            mWksTreeFinder.ClearCache();
            mWksTreeFinder = null;
        }

        CachedTreeChangedNodeFinder mChangedNodeFinder = null;
        CachedWorkspaceTreeNodeFinder mWksTreeFinder = null;
    }
}
