/*
 * Maps inotify watch descriptors to the directory each one watches, so an event's descriptor can
 * be resolved to a path. All members lock the same dictionary. When a directory is renamed,
 * UpdatePaths rewrites the path of the renamed directory's watch and of every watch beneath it,
 * keeping the descriptors unchanged.
 */
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.Client.Common.FsNodeReaders.Inotify
{
    internal class InotifyWatcher_WatchesCache
    {
        /// <summary>
        /// Inserts or replaces by descriptor; a reused descriptor with a different path is logged
        /// and the new path wins.
        /// </summary>
        internal void AddWatch(InotifyWatch watch)
        {
            lock (mCache)
            {
                if (!mCache.TryGetValue(watch.WatchDescriptor, out InotifyWatch checkWatch))
                {
                    mCache.Add(watch.WatchDescriptor, watch);
                    return;
                }

                if (checkWatch.DirectoryPath != watch.DirectoryPath)
                {
                    mLog.DebugFormat(
                        "InotifierWatcher. The watch {0} has an out-of-date " +
                        "path {1} (the right one is {2})",
                        watch.WatchDescriptor, checkWatch.DirectoryPath, watch.DirectoryPath);
                }

                mCache[watch.WatchDescriptor] = watch;
            }
        }

        internal bool RemoveWatch(InotifyWatch watch)
        {
            lock (mCache)
            {
                return mCache.Remove(watch.WatchDescriptor);
            }
        }

        internal bool TryGetWatch(int watchDescriptor, out InotifyWatch watch)
        {
            lock (mCache)
            {
                return mCache.TryGetValue(watchDescriptor, out watch);
            }
        }

        internal IList<InotifyWatch> GetAllWatches()
        {
            lock (mCache)
            {
                // Returns a copy, so callers can iterate it without holding the lock.
                return new List<InotifyWatch>(mCache.Values);
            }
        }

        internal void Clear()
        {
            lock (mCache)
            {
                mCache.Clear();
            }
        }

        /// <summary>
        /// Example: with oldPath /wk/a and newPath /wk/b, /wk/a becomes /wk/b and /wk/a/c becomes
        /// /wk/b/c, while /wk/ab is left alone because the prefix includes the separator.
        /// </summary>
        internal void UpdatePaths(string oldPath, string newPath)
        {
            string oldPrefix = oldPath + System.IO.Path.DirectorySeparatorChar;
            string newPrefix = newPath + System.IO.Path.DirectorySeparatorChar;
            lock (mCache)
            {
                IList<InotifyWatch> toUpdate = new List<InotifyWatch>();
                foreach (InotifyWatch checkWatch in mCache.Values)
                {
                    if (checkWatch.DirectoryPath == oldPath)
                    {
                        mLog.DebugFormat("InotifyWatcher. UpdatedWatch {0} -> {1}",
                                        oldPath, newPath);
                        toUpdate.Add(new InotifyWatch(checkWatch.WatchDescriptor, newPath));
                        continue;
                    }

                    if (!checkWatch.DirectoryPath.StartsWith(oldPrefix))
                        continue;

                    string newWatchPath = newPrefix + checkWatch.DirectoryPath.Substring(oldPrefix.Length);
                    mLog.DebugFormat("InotifyWatcher. UpdatedWatch {0} -> {1}",
                        checkWatch.DirectoryPath, newWatchPath);
                    toUpdate.Add(new InotifyWatch(checkWatch.WatchDescriptor, newWatchPath));
                }

                // Replacement entries are gathered first and applied after the loop, since the
                // dictionary can't be modified during enumeration.
                foreach (InotifyWatch updWatch in toUpdate)
                    mCache[updWatch.WatchDescriptor] = updWatch;
            }
        }

        private Dictionary<int, InotifyWatch> mCache = new Dictionary<int, InotifyWatch>();

        private static readonly ILog mLog = LogManager.GetLogger("WatcherFsNodeReader");
    }
}
