/*
 * Returns the tree node for a numeric revision id.
 */
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public interface IRevisionTreeRetriever
    {
        TreeNode GetTreeNode(long revId);
    }
}
