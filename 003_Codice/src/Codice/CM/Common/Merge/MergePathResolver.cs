/*
 * Finds where a difference's paths lie in the tree being merged into, asking an IPathFinder where
 * items are. A path that should already exist is kept if the finder confirms it belongs to the
 * item; otherwise it is replaced by the item's current path. A path that is being created keeps
 * its name but takes its parent's resolved location. The ToUndo methods swap which side is treated
 * as existing.
 */
using System.Collections.Generic;
using System.Linq;

namespace Codice.CM.Common.Merge
{
    public class MergePathResolver
    {
        public interface IPathFinder
        {
            string GetItemPath(object itemId);
            bool IsValidPathForItem(string cmPath, object itemId);
            List<string> GetValidPathsForItems(
                List<string> itemCmPaths, List<object> itemIds);
        }

        public MergePathResolver(IPathFinder finder)
        {
            mFinder = finder;
        }

        /// <summary>
        /// Added and moved paths are resolved through the parent id, deleted and changed paths
        /// through the item's own id; any other status gives null.
        /// </summary>
        public string GetDifferencePath(Difference diff)
        {
            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                case Difference.DiffNodeStatus.Moved:
                    return CalculateNewPath(diff);

                case Difference.DiffNodeStatus.Deleted:
                case Difference.DiffNodeStatus.Changed:
                    return CalculateExistingPath(diff);
            }

            return null;
        }

        /// <summary>
        /// One batch call; paths and item ids are passed as parallel lists in the same order.
        /// </summary>
        public List<string> GetExistingDifferencePaths(List<Difference> diffs)
        {
            return mFinder.GetValidPathsForItems(
                diffs.Select(d => d.Path).ToList(),
                diffs.Select(d => d.ItemId).ToList());
        }

        public string GetMovedSrcPath(DiffMoved diff)
        {
            return CalculateExistingPath(diff.SrcPath, diff.ItemId);
        }

        public string GetMovedDstPath(DiffMoved diff)
        {
            return CalculateNewPath(diff.DstPath, diff.DstParentItemId);
        }

        public string GetDifferencePathToUndo(Difference diff)
        {
            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                case Difference.DiffNodeStatus.Moved:
                case Difference.DiffNodeStatus.Changed:
                    return CalculateExistingPath(diff);

                case Difference.DiffNodeStatus.Deleted:
                    return CalculateNewPath(diff);
            }

            return null;
        }

        public string GetMovedSrcPathToUndo(DiffMoved diff)
        {
            return CalculateNewPath(diff.SrcPath, diff.SrcParentItemId);
        }

        public string GetMovedDstPathToUndo(DiffMoved diff)
        {
            return CalculateExistingPath(diff.DstPath, diff.ItemId);
        }

        /// <summary>
        /// Keeps the given path when the finder accepts it for this item, and otherwise asks the
        /// finder for the item's path.
        /// </summary>
        protected virtual string GetValidPath(string path, object itemId)
        {
            if (mFinder.IsValidPathForItem(path, itemId))
                return path;

            return mFinder.GetItemPath(itemId);
        }

        string CalculateExistingPath(Difference diff)
        {
            return CalculateExistingPath(diff.Path, diff.ItemId);
        }

        string CalculateExistingPath(string path, object itemId)
        {
            return GetValidPath(path, itemId);
        }

        string CalculateNewPath(Difference diff)
        {
            return CalculateNewPath(diff.Path, diff.ParentItemId);
        }

        /// <summary>
        /// The root with parent id -1 is returned as is. Otherwise, for example, "/a/f" with parent
        /// id 7, which the finder places at "/x", gives "/x/f". The result is null when the parent
        /// path cannot be resolved.
        /// </summary>
        string CalculateNewPath(string path, long parentItemId)
        {
            if (parentItemId == -1 && path == "/")
                return path;

            string validParentPath = GetValidPath(
                MergePathOperations.GetParent(path), parentItemId);

            if (validParentPath == null)
                return null;

            return MergePathOperations.CombineCmPath(
                validParentPath, MergePathOperations.GetName(path));
        }

        IPathFinder mFinder;
    }
}
