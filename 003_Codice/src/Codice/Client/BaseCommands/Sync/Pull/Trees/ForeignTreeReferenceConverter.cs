/*
 * Builds a foreign node tree from a tree by converting each node and recursing into its children
 * depth-first. Xlink nodes go through the xlink translator and are dropped when there is no
 * translator or it returns null. Other nodes get their revision translated and keep their name,
 * mode and a file-or-directory flag. Children of a dropped node are dropped with it.
 */
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.CM.Common.Tree;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    static class ForeignTreeReferenceConverter
    {
        internal static TreeForeignNode Convert(
          TreeNode tree,
          IRevisionTranslator revTranslator,
          IGitXlinkTranslator xlinkTranslator)
        {
            TreeForeignNode result = ConvertNode(tree, revTranslator, xlinkTranslator);

            // When an xlink node converts to a non-null value, any children of that node are still
            // converted and attached to it.
            if (result == null || !tree.HasChildren)
                return result;

            foreach (TreeNode nodeChild in tree.Children)
            {
                TreeForeignNode child = Convert(nodeChild, revTranslator, xlinkTranslator);

                // A null xlink conversion is skipped.
                if (child == null)
                    continue;

                result.AddChild(child);
            }

            return result;
        }

        static TreeForeignNode ConvertNode(
            TreeNode node,
            IRevisionTranslator revTranslator,
            IGitXlinkTranslator xlinkTranslator)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
            {
                // Without an xlink translator, every xlink node and its subtree are left out of
                // the result.
                if (xlinkTranslator == null) return null;

                return xlinkTranslator.GetForeignXlinkNode(
                    XlinkTreeNode.GetXlink(node), string.Empty, 0L);
            }

            // The last argument is true for files and false for directories.
            return new TreeForeignNode(
                revTranslator.GetForeignRevision(node.RevInfo.Id),
                node.Name,
                ForeignTreeBuilder.GetForeignMode(node),
                !node.IsDirectory());
        }
    }
}
