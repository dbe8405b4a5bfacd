/*
 * Keeps one WorkspaceTree per workspace client path in a process-wide dictionary guarded by a
 * single lock. GetWorkspaceTree returns the cached tree, or builds and stores one on first
 * request. RemoveWorkspaceTree drops an entry without cleaning it, and CleanCache drops the entry
 * and then cleans it. CleanTrees cleans every cached tree but keeps all of them in the cache.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Commands.WkTree;

namespace Codice.CM.WorkspaceServer.Tree
{
    public class WorkspaceTreeCache
    {
        /// <summary>
        /// Returns null for a null client path. An empty path also returns null unless an entry is
        /// already stored under the empty key, and none is ever added here.
        /// </summary>
        internal static WorkspaceTree GetWorkspaceTree(WorkspaceInfo wkInfo)
        {
            if (wkInfo.ClientPath == null)
                return null;

            lock (mSyncLock)
            {
                if (mWorkspaceTrees.TryGetValue(wkInfo.ClientPath, out WorkspaceTree tree))
                    return tree;

                if (wkInfo.ClientPath == string.Empty)
                    return null;

                // The build runs while the lock is held, so callers for any workspace wait for it,
                // and the same path is never built twice.
                tree = WorkspaceTree.Build(wkInfo);

                mWorkspaceTrees.Add(wkInfo.ClientPath, tree);
                return tree;
            }
        }

        public static void RemoveWorkspaceTree(WorkspaceInfo wkInfo)
        {
            if (wkInfo == null || wkInfo.ClientPath == null)
                return;

            lock (mSyncLock)
            {
                mWorkspaceTrees.Remove(wkInfo.ClientPath);
            }
        }

        public static void CleanTrees()
        {
            List<WorkspaceTree> trees;

            lock (mSyncLock)
            {
                // The trees are copied out under the lock and cleaned after the lock is released,
                // so Clean never runs while mSyncLock is held.
                trees = new List<WorkspaceTree>(mWorkspaceTrees.Values);
            }

            foreach(WorkspaceTree tree in trees)
                tree.Clean();
        }

        public static void CleanCache(WorkspaceInfo wkInfo)
        {
            WorkspaceTree tree;

            lock (mSyncLock)
            {
                if (wkInfo.ClientPath == null || !mWorkspaceTrees.TryGetValue(wkInfo.ClientPath, out tree))
                    return;

                mWorkspaceTrees.Remove(wkInfo.ClientPath);
            }

            // By this point the tree can no longer be reached through the cache, so it is cleaned
            // outside the lock.
            tree.Clean();
        }

        static readonly Dictionary<string, WorkspaceTree> mWorkspaceTrees =
            new Dictionary<string, WorkspaceTree>();

        static readonly object mSyncLock = new object();
    }
}
