/*
 * Keeps, per item id, the original path and the new name an item got when its target path was
 * already taken. There is at most one entry per item, and a later entry for the same item replaces
 * the earlier one. GetPaths returns a fresh list of the current entries.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;

namespace Codice.Client.BaseCommands.Merge.ApplyMergeOperations
{
    internal class PathsInUse
    {
        /// <summary>
        /// Holds one rename: the item, the path it wanted and the free path it got instead.
        /// </summary>
        internal class Path
        {
            internal Path(
                object itemId,
                string originalPath,
                string newPath)
            {
                mItemId = itemId;
                mOriginalPath = originalPath;
                mNewPath = newPath;
            }

            internal object ItemId { get { return mItemId; } }
            internal string OriginalPath { get { return mOriginalPath; } }
            internal string NewPath { get { return mNewPath; } }

            object mItemId;
            string mOriginalPath;
            string mNewPath;
        }

        /// <summary>
        /// Only a real rename is recorded. An untaken path is returned as is and adds no entry.
        /// </summary>
        internal string TryFixUsedPath(
            string path,
            object itemId,
            ConflictPath.ICheckPathInUse checker)
        {
            string result = ConflictPath.GetNotUsedPath(path, checker);

            if (result != path)
            {
                mPathInUseByItem[itemId] = new Path(itemId, path, result);
            }

            return result;
        }

        /// <summary>
        /// Entries for items already present are overwritten by the incoming ones.
        /// </summary>
        internal void AddPathInUseInfo(List<Path> pathsInUse)
        {
            foreach (Path path in pathsInUse)
            {
                mPathInUseByItem[path.ItemId] = path;
            }
        }

        internal List<Path> GetPaths()
        {
            // Callers get a copy, so changing it leaves the stored entries unchanged.
            return new List<Path>(mPathInUseByItem.Values);
        }

        Dictionary<object, Path> mPathInUseByItem = new Dictionary<object, Path>();
    }
}
