/*
 * Wraps another IChangesetGuidResolver and remembers its answers per repository and changeset
 * GUID, so repeated lookups skip the inner resolver. GetChangesetId checks the two-level cache
 * first. On a miss it asks the wrapped resolver and stores the result. Both cache reads and writes
 * lock on the same object.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class CachedChangesetGuidResolver : IChangesetGuidResolver
    {
        internal CachedChangesetGuidResolver(IChangesetGuidResolver resolver)
        {
            mResolver = resolver;
            mRepCsetCache = new Dictionary<RepositoryInfo, Dictionary<Guid, long>>();
        }

        public long GetChangesetId(RepositoryInfo repInfo, Guid csetGuid)
        {
            long csetId;

            if (TryGetChangesetId(repInfo, csetGuid, out csetId))
                return csetId;

            // A miss at either the repository or the GUID level ends up here. The lock is not held
            // during this call, so two concurrent misses may each query the inner resolver, and
            // the later store overwrites the earlier one.
            csetId = mResolver.GetChangesetId(repInfo, csetGuid);
            SetChangesetId(repInfo, csetGuid, csetId);
            return csetId;
        }

        bool TryGetChangesetId(RepositoryInfo repInfo, Guid csetGuid, out long csetId)
        {
            lock (mSyncRoot)
            {
                // An out parameter must be assigned before the early return below.
                csetId = -1;

                Dictionary<Guid, long> csetCache;

                if (!mRepCsetCache.TryGetValue(repInfo, out csetCache))
                {
                    return false;
                }

                return csetCache.TryGetValue(csetGuid, out csetId);
            }
        }

        void SetChangesetId(RepositoryInfo repInfo, Guid csetGuid, long csetId)
        {
            lock (mSyncRoot)
            {
                Dictionary<Guid, long> csetCache;
                if (!mRepCsetCache.TryGetValue(repInfo, out csetCache))
                {
                    csetCache = new Dictionary<Guid, long>();
                    mRepCsetCache.Add(repInfo, csetCache);
                }
                csetCache[csetGuid] = csetId;
            }
        }

        readonly IChangesetGuidResolver mResolver;
        Dictionary<RepositoryInfo, Dictionary<Guid, long>> mRepCsetCache;
        readonly object mSyncRoot = new object();
    }
}
