using Codice.Client.Commands.Tree;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Codice.CM.WorkspaceServer.Tree
{
    /// <summary>
    /// Links each moved-source node of a changes tree with its moved-destination node (the one
    /// with the same item id), both ways.
    /// </summary>
    internal static class FillMoveReferences
    {
        internal static void Fill(TreeChangedNode chgTree)
        {
            MovedReferencesBuilder builder = new MovedReferencesBuilder();
            CheckNode(chgTree, builder);
            builder.ResolveMoveReferences();
        }

        static void CheckNode(ChangedNode node, MovedReferencesBuilder builder)
        {
            builder.CheckChangedNode(node);

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                ChangedNode changedChild = child as ChangedNode;

                if (changedChild != null)
                    CheckNode(changedChild, builder);
            }
        }
    }
}
