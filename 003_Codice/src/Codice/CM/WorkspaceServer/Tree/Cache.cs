/*
 * Keeps two lookup tables. The first maps a workspace client path to one WorkspaceTreeOperations
 * instance, built on first request. The second is a shared singleton that stores RevisionInfo
 * objects per repository and per revision id. The revision tables sit behind one lock, so TryGet,
 * Add, ClearAll and ClearRepository each read or change them only while holding it. Repositories
 * are matched by name and server rather than by reference.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.WorkspaceServer.Tree
{
    internal class WorkspaceTreeOperationsCache
    {
        /// <summary>
        /// Returns the instance already stored under wkInfo.ClientPath, or else builds one and
        /// stores it. The key uses the default ordinal string comparison, so two paths that differ
        /// only in case get separate instances.
        /// </summary>
        internal WorkspaceTreeOperations Get(WorkspaceInfo wkInfo)
        {
            if (mInstances.TryGetValue(wkInfo.ClientPath, out WorkspaceTreeOperations instance))
            {
                return instance;
            }

            WorkspaceTreeOperations result = new WorkspaceTreeOperations(wkInfo);
            mInstances.Add(wkInfo.ClientPath, result);
            return result;
        }

        Dictionary<string, WorkspaceTreeOperations> mInstances = new Dictionary<string, WorkspaceTreeOperations>();
    }

    public class TreeRevisionInfoCacheFactory : IWorkspaceRevisionInfoCache
    {
        /// <summary>
        /// Returns a new instance with its own empty table rather than the shared singleton, so
        /// cached revisions are not shared with it.
        /// </summary>
        public static IWorkspaceRevisionInfoCache BuildForTesting()
        {
            return new TreeRevisionInfoCacheFactory();
        }

        public static void ClearAllForTesting()
        {
            ClearAll();
        }

        /// <summary>
        /// Drops every repository table of the shared singleton; instances made by BuildForTesting
        /// keep their contents.
        /// </summary>
        public static void ClearAll()
        {
            lock (mInstance.mSyncLock)
            {
                mInstance.mCaches.Clear();
            }
        }

        public static TreeRevisionInfoCacheFactory Get()
        {
            return mInstance;
        }

        /// <summary>
        /// Gives false and a null revInfo when the repository has no table or the id is absent. The
        /// read happens under the lock because Add may be changing the same dictionaries.
        /// </summary>
        public bool TryGet(RepositorySpec repSpec, long revId, out RevisionInfo revInfo)
        {
            lock (mSyncLock)
            {
                if (!mCaches.TryGetValue(repSpec, out var cache))
                {
                    revInfo = null;
                    return false;
                }

                return cache.TryGetValue(revId, out revInfo);
            }
        }

        /// <summary>
        /// Checked-out revisions are returned without being stored. Otherwise the first
        /// RevisionInfo seen for a repository and id is kept. A later Add with the same id copies
        /// Owner, Type and GUID onto the stored object and returns that object, so callers must use
        /// the returned reference. Example: adding two objects with id 7 returns the first object
        /// both times, now carrying the second one's owner.
        /// </summary>
        public RevisionInfo Add(RepositorySpec repSpec, RevisionInfo revInfo)
        {
            if (revInfo.CheckedOut) return revInfo;

            // A null owner is rejected before any table is touched, since the owner is copied onto
            // stored entries.
            if (revInfo.Owner == null)
                throw new Exception("The revInfo.Owner is null before the cache");

            lock (mSyncLock)
            {
                if (!mCaches.TryGetValue(repSpec, out var cache))
                {
                    cache = new Dictionary<long, RevisionInfo>();
                    mCaches[repSpec] = cache;
                    cache[revInfo.Id] = revInfo;
                    return revInfo;
                }

                if (!cache.TryGetValue(revInfo.Id, out var revisionInfo))
                {
                    cache[revInfo.Id] = revInfo;
                    return revInfo;
                }

                revisionInfo.Owner = revInfo.Owner;
                revisionInfo.Type = revInfo.Type;
                revisionInfo.GUID = revInfo.GUID;
                return revisionInfo;
            }
        }

        /// <summary>
        /// Empties one repository's revision table but leaves the empty table registered; an
        /// unknown repository is ignored.
        /// </summary>
        internal static void ClearRepository(RepositorySpec repSpec)
        {
            lock (mInstance.mSyncLock)
            {
                if (!mInstance.mCaches.TryGetValue(repSpec, out var cache))
                    return;

                cache.Clear();
            }
        }

        TreeRevisionInfoCacheFactory() { }

        /// <summary>
        /// The outer key is the repository, compared through CacheEqualityComparer; the inner key
        /// is the revision id.
        /// </summary>
        readonly Dictionary<RepositorySpec,
            Dictionary<long, RevisionInfo>> mCaches = new Dictionary<RepositorySpec,
                Dictionary<long, RevisionInfo>>(new CacheEqualityComparer());

        readonly object mSyncLock = new object();

        static readonly TreeRevisionInfoCacheFactory mInstance = new TreeRevisionInfoCacheFactory();

        /// <summary>
        /// Two specs count as equal when both name and server match. The hash uses only the name,
        /// which stays consistent with Equals because equal specs share a name.
        /// </summary>
        class CacheEqualityComparer : IEqualityComparer<RepositorySpec>
        {
            public bool Equals(RepositorySpec x, RepositorySpec y)
            {
                if (ReferenceEquals(x, y)) return true;
                return x.Name == y.Name && x.Server == y.Server;
            }

            public int GetHashCode(RepositorySpec obj)
            {
                return obj.Name.GetHashCode();
            }
        }
    }
}
