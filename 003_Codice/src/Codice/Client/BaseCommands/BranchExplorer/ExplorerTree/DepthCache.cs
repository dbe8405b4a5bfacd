/*
 * Indexes sub-branch paths by the SubBranchDepth of each path's root changeset, and lets callers
 * look up, add and remove paths per depth. Lookups return the cache's own lists, so changes made
 * to a returned list show up in the cache.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.BranchExplorer.ExplorerTree
{
    internal class DepthCache
    {
        internal DepthCache(List<BrExChangesetPath> subBranchList)
        {
            if (mDepthsCache != null)
                return;

            // We are just consulting the depth for each path's
            // head changeset, so we don't need to iterate the paths.
            mDepthsCache = new Dictionary<int, List<BrExChangesetPath>>();
            foreach (BrExChangesetPath path in subBranchList)
            {
                int subbranchDepth = path.Root.SubBranchDepth;
                if (!mDepthsCache.ContainsKey(subbranchDepth))
                    mDepthsCache[subbranchDepth] = new List<BrExChangesetPath>();

                mDepthsCache[subbranchDepth].Add(path);
            }
        }

        internal List<BrExChangesetPath> GetPathsAtDepth(int depth)
        {
            List<BrExChangesetPath> paths;
            // Returns null, not an empty list, for a depth that has no entry.
            if (!mDepthsCache.TryGetValue(depth, out paths))
                return null;

            return paths;
        }

        internal void RemovePathAtDepth(BrExChangesetPath path, int depth)
        {
            List<BrExChangesetPath> paths = GetPathsAtDepth(depth);
            // Removing a path from a depth that has no entry does nothing.
            if (paths == null)
                return;

            paths.Remove(path);
        }

        internal void AddPathAtDepth(BrExChangesetPath path, int depth)
        {
            // A depth that had no entry gets its list on first use, so a path can be moved to a
            // depth that did not exist when the cache was built.
            List<BrExChangesetPath> paths = GetPathsAtDepth(depth);
            if (paths == null)
            {
                paths = new List<BrExChangesetPath>();
                mDepthsCache[depth] = paths;
            }

            paths.Add(path);
        }

        Dictionary<int, List<BrExChangesetPath>> mDepthsCache;
    }
}
