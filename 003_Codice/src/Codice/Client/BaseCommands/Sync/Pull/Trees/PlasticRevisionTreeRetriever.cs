/*
 * Loads the recursive changeset tree for a Plastic revision and caches every node in it by
 * revision id. A later request for any revision id present in a loaded tree is answered from the
 * cache without another call.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using TreeNode = Codice.CM.Common.Tree.TreeNode;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public class PlasticRevisionTreeRetriever : IRevisionTreeRetriever
    {
        public interface IPlasticOperations
        {
            TreeNode GetChangesetTreeForRevision(
                long revId, TreeOptions options);
        }

        internal PlasticRevisionTreeRetriever(IPlasticOperations plasticOperations)
        {
            mPlasticOperations = plasticOperations;
        }

        public TreeNode GetTreeNode(long revId)
        {
            if (mCache.ContainsKey(revId))
                return mCache[revId];

            TreeNode result = mPlasticOperations.GetChangesetTreeForRevision(revId, TreeOptions.Recursive);
            // Null results are not cached, so a revision with no tree is requested again on every
            // call.
            if (result == null)
                return null;

            CacheTreeNode(result);

            return result;
        }

        void CacheTreeNode(TreeNode node)
        {
            // A node without revision info is not cached, and neither is anything beneath it,
            // since the method returns before visiting children.
            if (node.RevInfo == null)
                return;

            // An id already cached stops the walk for that node's subtree.
            if (mCache.ContainsKey(node.RevInfo.Id))
                return;

            mCache.Add(node.RevInfo.Id, node);

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                CacheTreeNode(child);
            }
        }

        readonly IPlasticOperations mPlasticOperations;
        Dictionary<long, TreeNode> mCache = new Dictionary<long, TreeNode>();
    }
}
