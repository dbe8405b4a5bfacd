/*
 * Shared head-tree path helpers for the conflict checkers. Parents are looked up by item id
 * together with the parent part of a path, and children by the path's last segment under a
 * comparison the caller chooses.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial.ConflictCheckers
{
    internal static class PathChecker
    {
        internal static bool IsNameInUse(TreeNode headParent, string path, System.StringComparison nameComparison)
        {
            TreeNode headNameInUse = GetChildByName(headParent, path, nameComparison);
            return (headNameInUse != null);
        }

        /// <summary>
        /// Wraps GetParent in the Try pattern; parent is null whenever false is returned.
        /// </summary>
        internal static bool TryGetParent(
            object parentItemId, string path, IHeadNodeFinder headFinder, out TreeNode parent)
        {
            parent = GetParent(parentItemId, path, headFinder);
            return parent != null;
        }

        /// <summary>
        /// False when the parent is missing, the name is free, or a different item holds it; true
        /// only when head has itemId under that parent with that name.
        /// </summary>
        internal static bool IsSameLocation(
            object itemId, long parentItemId, string path, IHeadNodeFinder headFinder, System.StringComparison nameComparison)
        {
            TreeNode headParent = GetParent(parentItemId, path, headFinder);
            if (headParent == null)
                return false;

            TreeNode headChild = GetChildByName(headParent, path, nameComparison);
            if (headChild == null)
                return false;

            return headChild.ItemId.Equals(itemId);
        }

        /// <summary>
        /// parent must be non-null; callers pass a node from a successful parent lookup.
        /// </summary>
        internal static TreeNode GetChildByName(TreeNode parent, string path, System.StringComparison nameComparison)
        {
            return parent.GetChildByName(CmPath.GetName(path), nameComparison);
        }

        /// <summary>
        /// Compares only the last segments, ordinally, so names that differ only in case are not
        /// equal.
        /// </summary>
        internal static bool IsCaseSensitiveSameName(string srcPath, string dstPath)
        {
            return System.MemoryExtensions.Equals(
                CmPath.GetName(srcPath), CmPath.GetName(dstPath), System.StringComparison.Ordinal);
        }

        static TreeNode GetParent(object parentItemId, string path, IHeadNodeFinder headFinder)
        {
            return headFinder.GetItemNode(parentItemId, CmPath.GetParent(path));
        }
    }
}
