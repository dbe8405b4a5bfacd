/*
 * Chooses which changesets of a branch to push by searching backward from the head toward the last
 * synced changeset, preferring routes without merge links and then shorter ones. Each
 * PathChangeset holds one changeset and a Child link toward the head, flagged when the changeset
 * is a merge source of that child. The search keeps a frontier of open paths and a map from every
 * reached changeset to its best path. If the last sync is never reached, the best unconnected path
 * is grafted onto it. The list runs oldest to head, with ParentId values rewritten along the
 * chosen path.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Sync
{
    public class ChangesetsToPushSearcher
    {
        public ChangesetsToPushSearcher(
            string autoLinkedCommentFormat,
            IChangesetsProvider provider)
        {
            mAutoLinkedCommentFormat = autoLinkedCommentFormat;
            mProvider = provider;
        }

        public List<ChangesetInfo> GetChangesetsToPush(
            ChangesetInfo headCsInfo,
            long lastSyncCset)
        {
            // Ancestry comes only from the provider; a changeset it does not return ends that
            // branch of the search.
            Dictionary<long, PathChangeset> pathsByCset = CalculatePathsFromHead(
                headCsInfo, lastSyncCset);

            return GetChangesetsToPush(lastSyncCset, pathsByCset);
        }

        Dictionary<long, PathChangeset> CalculatePathsFromHead(
            ChangesetInfo headCsInfo, long lastSyncCset)
        {
            PathChangeset pathFromHead = new PathChangeset(
                headCsInfo, null, false);

            // all the paths that reach the end
            // <lastSyncCset, result path>
            Dictionary<long, PathChangeset> pathsByCset =
                new Dictionary<long, PathChangeset>();

            // all the paths pending to be analyzed
            Dictionary<long, PathChangeset> openedPaths =
                new Dictionary<long, PathChangeset>();
            openedPaths.Add(pathFromHead.Cset.ChangesetId, pathFromHead);

            PathChangeset current = null;

            // Each step removes one open path and may open its parent and merge sources; the loop
            // ends when every reachable ancestor has been expanded or pruned.
            while(openedPaths.Count > 0)
            {
                current = GetNextPathToProcess(openedPaths);
                ProcessCurrentPath(
                    current, lastSyncCset,
                    openedPaths, pathsByCset);
            }

            return pathsByCset;
        }

        List<ChangesetInfo> GetChangesetsToPush(
            long lastSyncCset,
            Dictionary<long, PathChangeset> pathsByCset)
        {
            PathChangeset resultPath;
            // The path starts at the last synced changeset, which is left out by starting from its
            // Child; when the head is the last sync, Child is null and the list is empty.
            if(pathsByCset.TryGetValue(lastSyncCset, out resultPath))
            {
                // GetChangesetsFromPath starts after this node, so the first child's parent has to
                // be rewritten here.
                ReplaceMergeConnection(resultPath);
                return GetChangesetsFromPath(resultPath.Child);
            }

            // The last sync was not reached, so the best remaining path is re-parented onto it.
            resultPath = GetBestPath(pathsByCset);
            resultPath = GeneratePathForUnconnected(resultPath, lastSyncCset);
            return GetChangesetsFromPath(resultPath);
        }

        PathChangeset GetBestPath(Dictionary<long, PathChangeset> pathsByCset)
        {
            RemoveSubPaths(pathsByCset);

            PathChangeset resultPath = null;
            foreach (PathChangeset currentPath in pathsByCset.Values)
            {
                if (resultPath == null)
                {
                    resultPath = currentPath;
                    continue;
                }

                resultPath = GetBestPath(resultPath, currentPath);
            }

            return resultPath;
        }

        void RemoveSubPaths(Dictionary<long, PathChangeset> pathsByCset)
        {
            IList<PathChangeset> paths = new List<PathChangeset>(
                pathsByCset.Values);

            // remove m1,m3 since they are in the cset list of m5
            // we only want to see m5
            // This is obvious for a path like:
            // m-1, 2, 3, m-4, m-5
            foreach (PathChangeset path in paths)
                RemoveSubPaths(path, pathsByCset);
        }

        void RemoveSubPaths(PathChangeset path, Dictionary<long, PathChangeset> pathsByCset)
        {
            // The loop starts at Child so the path's own start stays. Every changeset after it is
            // dropped as a key, leaving only paths that do not lie inside another path.
            for(PathChangeset current = path.Child;
                current != null;
                current = current.Child)
            {
                pathsByCset.Remove(current.Cset.ChangesetId);
            }
        }

        PathChangeset GetNextPathToProcess(Dictionary<long, PathChangeset> openedPaths)
        {
            PathChangeset currentPath = null;
            foreach (PathChangeset changeset in openedPaths.Values)
            {
                if (currentPath == null)
                {
                    currentPath = changeset;
                }
                else
                {
                    // A candidate replaces the current choice only when it is neither older nor of
                    // a lower id. Example: with id 7 at time 10 chosen, id 5 at time 12 is
                    // skipped, while id 9 at time 10 takes over.
                    if (changeset.Cset.UtcTimeStamp < currentPath.Cset.UtcTimeStamp)
                    {
                        continue;
                    }

                    if (changeset.Cset.ChangesetId < currentPath.Cset.ChangesetId)
                    {
                        continue;
                    }

                    currentPath = changeset;
                }
            }

            // The path is removed before processing so AddAncestor can reopen the same changeset
            // later with a better path.
            openedPaths.Remove(currentPath.Cset.ChangesetId);
            return currentPath;
        }

        void ProcessCurrentPath(
            PathChangeset current, long lastSyncCset,
            Dictionary<long, PathChangeset> openedPaths,
            Dictionary<long, PathChangeset> visitedCsets)
        {
            // A changeset reached again is expanded only when the new path beats the recorded one,
            // and then every visited entry up to the head is pointed at the new nodes.
            if(IsAlreadyVisited(current.Cset, visitedCsets))
            {
                if (!IsCurrentPathBetter(current, visitedCsets))
                    return;

                UpdateVisitedPath(current, visitedCsets);
            }
            else
                visitedCsets[current.Cset.ChangesetId] = current;

            // The search stops at the last synced changeset and never expands its ancestors.
            if (IsLastSyncCset(current, lastSyncCset))
                return;

            // inspect the parents
            ChangesetInfo parent = mProvider.GetChangeset(
                current.Cset.ParentId);

            AddAncestor(parent, current, false, lastSyncCset, openedPaths, visitedCsets);

            // inspect the merges
            IList<long> mergeSources = mProvider.GetMergeSources(
                current.Cset.ChangesetId);

            // A null result means the changeset is not a merge destination in the provider's data.
            if (mergeSources == null)
                return;

            foreach(long mergeSource in mergeSources)
            {
                ChangesetInfo mergeSourceAncestor = mProvider.GetChangeset(mergeSource);
                AddAncestor(mergeSourceAncestor, current, true, lastSyncCset, openedPaths, visitedCsets);
            }
        }

        bool IsLastSyncCset(PathChangeset current, long lastSyncCset)
        {
            return current.Cset.ChangesetId == lastSyncCset;
        }

        void AddAncestor(
            ChangesetInfo cset, PathChangeset child, bool bIsMergeConnetion,
            long lastSyncCset,
            Dictionary<long, PathChangeset> openedPaths,
            Dictionary<long, PathChangeset> visitedCsets)
        {
            if (cset == null)
                return; // first changeset

            // The new node links to the current path as its Child, and the merge flag describes
            // that link.
            PathChangeset newPathChangeset = new PathChangeset(
                cset, child, bIsMergeConnetion);
            // A better path to a visited ancestor drops its visited entry so it is expanded again
            // when popped, and it refreshes the visited entries along the new chain.
            if (IsAlreadyVisited(cset, visitedCsets))
            {
                if (!IsCurrentPathBetter(newPathChangeset, visitedCsets))
                    return;

                visitedCsets.Remove(cset.ChangesetId);
                UpdateVisitedPath(newPathChangeset.Child, visitedCsets);
            }

            PathChangeset currentPath;
            if(!openedPaths.TryGetValue(cset.ChangesetId,
                    out currentPath))
            {
                openedPaths.Add(cset.ChangesetId, newPathChangeset);
            }
            else
            {
                // When two routes reach the same open changeset, only the better one is kept.
                PathChangeset bestPath = GetBestPath(
                    newPathChangeset, currentPath);
                openedPaths[cset.ChangesetId] = bestPath;
            }
        }

        bool IsCurrentPathBetter(
            PathChangeset path, Dictionary<long, PathChangeset> visitedCsets)
        {
            PathChangeset visitedPath;
            if (!visitedCsets.TryGetValue(path.Cset.ChangesetId, out visitedPath))
                return true;

            // GetBestPath returns its second argument on a tie, so an equally good new path never
            // replaces the recorded one.
            PathChangeset bestPath = GetBestPath(path, visitedPath);

            // the best path is the current one
            if (bestPath == path)
                return true;
            return false;
        }

        void UpdateVisitedPath(
            PathChangeset path,
            Dictionary<long, PathChangeset> visitedCsets)
        {
            for(PathChangeset current = path;
                current != null;
                current = current.Child)
            {
                visitedCsets[current.Cset.ChangesetId] = current;
            }
        }

        bool IsAlreadyVisited(ChangesetInfo cset, Dictionary<long, PathChangeset> visitedCsets)
        {
            return visitedCsets.ContainsKey(cset.ChangesetId);
        }

        // chooses w1 since it's not a merge,
        // despite having a higher cset num
        // w1, w2, w3, m4, m5, m6, m7
        // w1, w2, w3
        PathChangeset GetBestPath(PathChangeset path1, PathChangeset path2)
        {
            bool bIsMerge1 = IsMergePath(path1);
            bool bIsMerge2 = IsMergePath(path2);

            // Any merge link along a path makes it a merge path, and a non-merge path beats a
            // merge path. Otherwise the shorter wins and equal lengths go to path2. Example: two
            // merge-free paths of 3 changesets each return path2.
            if (bIsMerge1 != bIsMerge2)
                return (bIsMerge1) ? path2 : path1;

            int numCsetsInPath1 = GetNumCsetsInPath(path1);
            int numCsetsInPath2 = GetNumCsetsInPath(path2);

            return (numCsetsInPath1 < numCsetsInPath2) ? path1 : path2;
        }

        bool IsMergePath(PathChangeset path)
        {
            for(PathChangeset current = path; current != null; current = current.Child)
            {
                if (current.IsMergeConnection)
                    return true;
            }
            return false;
        }

        int GetNumCsetsInPath(PathChangeset path)
        {
            int num = 0;
            for(PathChangeset current = path; current != null; current = current.Child)
            {
                num++;
            }
            return num;
        }

        PathChangeset GeneratePathForUnconnected(
            PathChangeset current, long lastSyncCset)
        {
            // The first changeset now has lastSyncCset as its ParentId, so the pusher diffs from
            // there; its comment also gets the auto-link text formatted with both ids.
            current.Cset.ParentId = lastSyncCset;
            current.Cset.Comment +=
                string.Format(mAutoLinkedCommentFormat,
                    lastSyncCset, current.Cset.ChangesetId);
            return current;
        }

        List<ChangesetInfo> GetChangesetsFromPath(PathChangeset resultPath)
        {
            List<ChangesetInfo> changesets = new List<ChangesetInfo>();

            for (PathChangeset current = resultPath; current != null; current = current.Child)
            {
                changesets.Add(current.Cset);
                // Each merge-source node makes its child's parent point at it, so the child is
                // later diffed against that node.
                ReplaceMergeConnection(current);
            }

            return changesets;
        }

        void ReplaceMergeConnection(PathChangeset current)
        {
            // _m3_w7_w8_w9
            // the first connection web_m3 has to be discarded to attach
            // the web
            if (!current.IsMergeConnection)
                return;

            current.Child.Cset.ParentId = current.Cset.ChangesetId;
        }

        class PathChangeset
        {
            internal ChangesetInfo Cset { get { return mCset; } }
            internal PathChangeset Child { get { return mChild; } }
            internal bool IsMergeConnection { get { return mbIsMergeConnection; } }

            ChangesetInfo mCset;
            PathChangeset mChild;
            bool mbIsMergeConnection = false;

            internal PathChangeset(ChangesetInfo cset, PathChangeset child, bool bIsMerge)
            {
                mCset = cset;
                mChild = child;
                mbIsMergeConnection = bIsMerge;
            }
        }

        /// <summary>
        /// The search handles null from either method: a null changeset stops that branch, and null
        /// merge sources mean none.
        /// </summary>
        public interface IChangesetsProvider
        {
            ChangesetInfo GetChangeset(long csetId);
            IList<long> GetMergeSources(long csetId);
        }

        IChangesetsProvider mProvider;
        string mAutoLinkedCommentFormat;
    }
}
