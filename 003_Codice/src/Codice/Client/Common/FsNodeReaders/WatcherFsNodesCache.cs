/*
 * Caches the child listing of each workspace directory, keyed by its path relative to the
 * workspace root, and fills misses through the wrapped IFsNodeReader. Callers drive invalidation:
 * CleanParentDirectoryContent drops one parent listing, CleanContentUnderPath drops a directory
 * and everything below it, and UpdateContentUnderMovedPath re-keys listings after a rename. The
 * ConcurrentDictionary lets these run from several threads without explicit locking.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace Codice.Client.Common.FsNodeReaders
{
    internal class WatcherFsNodesCache
    {
        internal WatcherFsNodesCache(
            string rootPath,
            FsReader.IFsNodeReader fsReader)
        {
            mRootPath = rootPath;
            mFsReader = fsReader;
        }

        /// <summary>
        /// The reader may run more than once for one key under concurrent misses, as GetOrAdd
        /// allows. A null listing, such as one for an unreadable directory, is removed again so the
        /// next call retries the disk; the value TryRemove took out is returned.
        /// </summary>
        internal IReadOnlyList<FsNode> GetCachedDirectoryChildren(string directory)
        {
            string relativePath = GetRelativePath(directory);

            IReadOnlyList<FsNode> result = mCache.GetOrAdd(
                relativePath,
                (key, dir) => mFsReader.GetDirectoryChildren(dir),
                directory);

            if (result != null)
                return result;

            mCache.TryRemove(relativePath, out result);
            return result;
        }

        internal void Clear()
        {
            mCache.Clear();
        }

        internal bool IsEmpty()
        {
            return mCache.IsEmpty;
        }

        /// <summary>
        /// Example: with root /wk, src /wk/a and dst /wk/b, cached keys /a and /a/x move to /b and
        /// /b/x with their listings unchanged.
        /// </summary>
        internal void UpdateContentUnderMovedPath(string srcPath, string dstPath)
        {
            string srcRelativePath = GetRelativePath(srcPath);
            string dstRelativePath = GetRelativePath(dstPath);

            IList<string> cachedPaths = GetDirectoriesUnderPath(
                srcRelativePath);

            foreach (string cachedPath in cachedPaths)
            {
                // Unsuccessful removal means that there is no corresponding cache
                // entry, which is a valid situation
                if (!mCache.TryRemove(cachedPath, out IReadOnlyList<FsNode> oldValue))
                    continue;

                string newPath = UpdatePath(
                    cachedPath,
                    srcRelativePath,
                    dstRelativePath);

                // Unsuccessful addition means that another thread was able to
                // perform it before
                if (!mCache.TryAdd(newPath, oldValue))
                    continue;

                mLog.DebugFormat("Watcher: '{0}'. Updated cached entries " +
                    "from '{1}' to '{2}'.", mRootPath, cachedPath, newPath);
            }
        }

        internal void CleanParentDirectoryContent(string path)
        {
            // Example: /wk/src/f.txt with root /wk drops the listing cached under /src.
            string parentPath = GetRelativePath(Path.GetDirectoryName(path));

            // Unsuccessful removal means that there is no corresponding cache
            // entry, which is a valid situation
            if (!mCache.TryRemove(parentPath, out _))
                return;

            mLog.DebugFormat("Watcher: '{0}'. Cleaned '{1}' cached entries.",
                mRootPath, parentPath);
        }

        internal void CleanContentUnderPath(string path)
        {
            string relativePath = GetRelativePath(path);
            IList<string> cachedPaths = GetDirectoriesUnderPath(relativePath);

            foreach (string cachedPath in cachedPaths)
            {
                // Unsuccessful removal means that there is no corresponding cache
                // entry, which is a valid situation
                if (!mCache.TryRemove(cachedPath, out _))
                    continue;

                mLog.DebugFormat("Watcher: '{0}'. Cleaned '{1}' cached entries.",
                    mRootPath, cachedPath);
            }
        }

        /// <summary>
        /// Expects a path already relative to the root, unlike the other public members, and
        /// overwrites any cached listing.
        /// </summary>
        internal void SetDirectoryChildren(
            string relativePath,
            IReadOnlyList<FsNode> fsNodes)
        {
            mCache.AddOrUpdate(
                relativePath,
                fsNodes,
                (key, oldValue) => fsNodes);
        }

        /// <summary>
        /// Collects the path itself if it is cached, plus every key starting with the prefix from
        /// PathHelper.GetPathWithSlash compared as PathHelper specifies; the result is a snapshot,
        /// so callers can remove entries while walking it.
        /// </summary>
        private IList<string> GetDirectoriesUnderPath(string relativePath)
        {
            IList<string> result = new List<string>();

            if (mCache.ContainsKey(relativePath))
                result.Add(relativePath);

            string relativePathWithSlash = PathHelper.GetPathWithSlash(relativePath);
            StringComparison pathComparison = PathHelper.GetPathComparison();

            foreach (string key in mCache.Keys)
            {
                if (!key.StartsWith(relativePathWithSlash, pathComparison))
                    continue;

                result.Add(key);
            }

            return result;
        }

        /// <summary>
        /// Assumes path begins with the root path; it simply cuts off that many characters.
        /// </summary>
        private string GetRelativePath(string path)
        {
            return path.Substring(mRootPath.Length);
        }

        /// <summary>
        /// Swaps the srcPath prefix for dstPath, keeping the rest of the key.
        /// </summary>
        private static string UpdatePath(
            string path, string srcPath, string dstPath)
        {
            return dstPath + path.Substring(srcPath.Length);
        }

        private readonly ConcurrentDictionary<string, IReadOnlyList<FsNode>> mCache =
            new ConcurrentDictionary<string, IReadOnlyList<FsNode>>(
                PathHelper.GetPathComparer());

        private readonly FsReader.IFsNodeReader mFsReader;
        private readonly string mRootPath;

        private static readonly ILog mLog =
            LogManager.GetLogger("WatcherFsNodeReader");
    }
}
