/*
 * Decides whether a git node and a plastic node, or two change nodes, are of matching kinds before
 * they can be paired as the same item or as move partners. Git links match only xlink nodes, and
 * other git kinds need plastic revision info and then compare as directory, symlink or file.
 */
using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public static class GitNodeTypeComparer
    {
        public static bool AreSameTypeOfNode(
            TreeForeignNode gitNode, TreeNode plasticNode)
        {
            if (gitNode.IsLink)
                return XlinkTreeNode.IsXlinkNode(plasticNode);

            // This is checked after the link test, so a plastic node without revision info can
            // match only a git link.
            if (plasticNode.RevInfo == null)
                return false;

            if (gitNode.IsDirectory)
                return plasticNode.IsDirectory();

            if (gitNode.IsSymlink)
                return plasticNode.RevInfo.Type == EnumRevisionType.enSymLink;

            if (!gitNode.IsFile)
                return false;

            return plasticNode.RevInfo.Type == EnumRevisionType.enTextFile
                || plasticNode.RevInfo.Type == EnumRevisionType.enBinaryFile;
        }

        public static bool AreCompatibleNodeTypes(TreeNode node, TreeChangedNode chg)
        {
            if (chg.Xlinked)
                return XlinkTreeNode.IsXlinkNode(node);

            if (node.RevInfo == null)
                return false;

            return AreCompatibleRevisionTypes(node.RevInfo, chg.RevInfo);
        }

        /// <summary>
        /// An xlinked second node needs the first to be xlinked too, and an xlinked first node
        /// never matches a non-xlinked second one.
        /// </summary>
        internal static bool AreCompatibleNodeTypes(
            TreeChangedNode chg1, TreeChangedNode chg2)
        {
            if (chg2.Xlinked)
                return chg1.Xlinked;

            if (chg1.Xlinked)
                return false;

            return AreCompatibleRevisionTypes(chg1.RevInfo, chg2.RevInfo);
        }

        /// <summary>
        /// Types are compatible when equal or when both are files: text and binary count as
        /// interchangeable, so a text revision can pair with a binary one.
        /// </summary>
        static bool AreCompatibleRevisionTypes(
            RevisionInfo rev1, RevisionInfo rev2)
        {
            if (rev1.Type == rev2.Type)
                return true;

            if (rev2.Type != EnumRevisionType.enTextFile
                && rev2.Type != EnumRevisionType.enBinaryFile)
            {
                return false;
            }

            return rev1.Type == EnumRevisionType.enTextFile
                || rev1.Type == EnumRevisionType.enBinaryFile;
        }
    }
}
