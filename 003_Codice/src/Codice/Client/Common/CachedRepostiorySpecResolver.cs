/*
 * Wraps another resolver and remembers each RepositoryInfo it returns, keyed by RepositorySpec.
 * Every dictionary access takes mSyncRoot, while the wrapped resolver is called outside the lock.
 * So two threads missing on the same spec can both resolve it, and the later store wins. Set,
 * Remove and ClearCache let callers update entries directly.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    internal class CachedRepostiorySpecResolver : IRepositorySpecResolver
    {
        public RepositoryInfo GetRepInfo(RepositorySpec repSpec)
        {
            // A null spec is answered without touching the cache, since a dictionary key cannot be
            // null.
            if (repSpec == null)
                return null;

            RepositoryInfo repositoryInfo;
            if (TryGetRepositoryInfo(repSpec, out repositoryInfo))
                return repositoryInfo;

            repositoryInfo = mResolver.GetRepInfo(repSpec);
            // A null result is stored too, so later lookups for that spec return null without
            // calling the wrapped resolver.
            SetRepositoryInfo(repSpec, repositoryInfo);

            return repositoryInfo;
        }

        internal void ClearCache()
        {
            lock (mSyncRoot)
            {
                mSolvedRepositories.Clear();
            }
        }

        internal void Remove(RepositoryInfo repInfo)
        {
            RepositorySpec repSpec = repInfo.GetRepSpec();
            lock (mSyncRoot)
            {
                mSolvedRepositories.Remove(repSpec);
            }
        }

        internal void Set(RepositoryInfo repInfo)
        {
            SetRepositoryInfo(repInfo.GetRepSpec(), repInfo);
        }

        internal CachedRepostiorySpecResolver(IRepositorySpecResolver resolver)
        {
            mResolver = resolver;
            mSolvedRepositories = new Dictionary<RepositorySpec, RepositoryInfo>();
        }

        private bool TryGetRepositoryInfo(
            RepositorySpec repSpec, out RepositoryInfo repInfo)
        {
            lock (mSyncRoot)
                return mSolvedRepositories.TryGetValue(repSpec, out repInfo);
        }

        private void SetRepositoryInfo(
            RepositorySpec repSpec, RepositoryInfo repInfo)
        {
            lock (mSyncRoot)
                mSolvedRepositories[repSpec] = repInfo;
        }

        Dictionary<RepositorySpec, RepositoryInfo> mSolvedRepositories;
        readonly IRepositorySpecResolver mResolver;
        readonly object mSyncRoot = new object();
    }
}
