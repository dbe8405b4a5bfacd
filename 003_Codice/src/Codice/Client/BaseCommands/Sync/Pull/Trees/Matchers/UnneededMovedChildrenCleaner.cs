/*
 * Finds direct children of a moved directory that are move destinations yet kept the same parent
 * and name as their source. These are turned back into normal nodes through the node converter.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class UnneededMovedChildrenCleaner
    {
        internal static void CleanUnneedMovedUnderDirectory(
            TreeChangedNode mvDir,
            PlasticNodeConverter nodeConverter)
        {
            IList<TreeChangedNode> unneedMovedDst = GetUnnededMovedDst(mvDir);

            CleanUnneedMoved(unneedMovedDst, nodeConverter);
        }

        static IList<TreeChangedNode> GetUnnededMovedDst(TreeChangedNode mvDir)
        {
            IList<TreeChangedNode> result = new List<TreeChangedNode>();

            if (!mvDir.HasChildren)
                return result;

            // Only direct children are checked; deeper descendants are left as they are.
            foreach (TreeChangedNode child in mvDir.Children)
            {
                if (!child.MovedDst)
                    continue;

                if (IsMoveNeeded(child))
                    continue;

                result.Add(child);
            }

            return result;
        }

        static void CleanUnneedMoved(
            IList<TreeChangedNode> unneedMovedDst,
            PlasticNodeConverter nodeConverter)
        {
            foreach (TreeChangedNode dstToClean in unneedMovedDst)
                nodeConverter.ConvertMovedToNormal(dstToClean);
        }

        static bool IsMoveNeeded(TreeChangedNode dst)
        {
            // A move is needed when the parent or the name differs. Names use exact string
            // comparison, so a case-only rename still counts as a move.
            TreeChangedNode src = (TreeChangedNode)dst.GetMoveReference();

            if (src.Parent != dst.Parent)
                return true;

            return src.Name != dst.Name;
        }
    }
}
