/*
 * Wraps another path finder with an in-memory map from item id to path that takes precedence over
 * it. Entries added with AddItemPath override the wrapped finder for both path lookups and
 * validity checks until Invalidate clears them all. Ids without an entry fall through to the
 * wrapped finder.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using PlasticPathResolver = Codice.CM.Common.Merge.MergePathResolver;

namespace Codice.Client.BaseCommands.Merge
{
    internal class GroupNodeFinder : PlasticPathResolver.IPathFinder
    {
        internal GroupNodeFinder(PlasticPathResolver.IPathFinder finder)
        {
            mFinder = finder;
        }

        internal void Invalidate()
        {
            mItemPathCache.Clear();
        }

        internal void AddItemPath(object itemId, string cmPath)
        {
            mItemPathCache[itemId] = cmPath;
        }

        public string GetItemPath(object itemId)
        {
            string cmPath;

            if (mItemPathCache.TryGetValue(itemId, out cmPath))
            {
                return cmPath;
            }

            return mFinder.GetItemPath(itemId);
        }

        public bool IsValidPathForItem(string cmPath, object itemId)
        {
            string itemIdCmPath;

            if (mItemPathCache.TryGetValue(itemId, out itemIdCmPath))
            {
                // A cached entry decides alone: the paths are compared with ordinal string
                // equality and the wrapped finder is not consulted.
                return itemIdCmPath == cmPath;
            }

            return mFinder.IsValidPathForItem(cmPath, itemId);
        }

        /// <summary>
        /// Pairs the two lists by index, so itemIds must hold at least as many entries as
        /// itemCmPaths. Each valid path is kept, and each invalid one is replaced by the item's
        /// path from GetItemPath, so the result keeps the input's order and count.
        /// </summary>
        public List<string> GetValidPathsForItems(
            List<string> itemCmPaths, List<object> itemIds)
        {
            List<string> result = new List<string>(itemCmPaths.Count);

            for (int i = 0; i < itemCmPaths.Count; i++)
            {
                if (IsValidPathForItem(itemCmPaths[i], itemIds[i]))
                {
                    result.Add(itemCmPaths[i]);
                    continue;
                }

                result.Add(GetItemPath(itemIds[i]));
            }

            return result;
        }

        PlasticPathResolver.IPathFinder mFinder;
        /// <summary>
        /// Keys are matched with the ids' own Equals and GetHashCode through the dictionary's
        /// default comparer.
        /// </summary>
        Dictionary<object, string> mItemPathCache = new Dictionary<object, string>();
    }
}
