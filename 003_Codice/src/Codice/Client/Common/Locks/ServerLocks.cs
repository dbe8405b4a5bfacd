/*
 * Fetches lock lists from the server and caches them per repository and working branch, keyed by
 * item id. GetLocksForRepoByItemId fills a caller-owned cache once per repository/branch pair,
 * even when nothing comes back, so later calls skip the round trip. Unreachable servers, and
 * servers reporting that listing locks by repository is unsupported, give no locks instead of an
 * exception; GetLockRule returns null when the server cannot be reached. Other errors propagate.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Utils;

namespace Codice.Client.Common.Locks
{
    public static class ServerLocks
    {
        public static void GetLocksForRepoByItemId(
            RepositorySpec repSpec, long workingBranchId, ForWorkingBranchOnRepoByItem locksForWorkingBranchOnRepoByItem)
        {
            // Pairs already cached, including ones cached empty after a tolerated failure, are not
            // fetched again.
            if (locksForWorkingBranchOnRepoByItem.Contains(repSpec, workingBranchId))
                return;

            locksForWorkingBranchOnRepoByItem.AddLocks(
                repSpec, workingBranchId, GetLocksForRepo(repSpec, workingBranchId));
        }

        public static LockRule GetLockRule(RepositorySpec repSpec)
        {
            try
            {
                IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repSpec.Server);
                return itemHandler.GetLockRule(repSpec.Name);
            }
            catch (Exception ex)
            {
                // Only unreachable-server errors are swallowed; other failures reach the caller.
                if (!CmSocketError.IsUnreachableServerError(ex))
                    throw;

                return null;
            }
        }

        public class ForWorkingBranchOnRepoByItem
        {
            /// <summary>
            /// Identifies one cache entry by repository spec and branch id.
            /// </summary>
            public struct Key
            {
                public readonly RepositorySpec RepSpec;
                public readonly long BranchId;

                public Key(RepositorySpec repSpec, long branchId)
                {
                    RepSpec = repSpec;
                    BranchId = branchId;
                }

                internal class Comparer : IEqualityComparer<Key>
                {
                    public bool Equals(Key x, Key y)
                    {
                        return x.BranchId == y.BranchId && x.RepSpec.Equals(y.RepSpec);
                    }

                    public int GetHashCode(Key obj)
                    {
                        return obj.BranchId.GetHashCode();
                    }
                }
            }

            /// <summary>
            /// Key is used with its default value-type equality, which compares both of its fields.
            /// </summary>
            readonly Dictionary<Key, Dictionary<long, LockInfo>> mCache = new Dictionary<Key, Dictionary<long, LockInfo>>();

            /// <summary>
            /// Lets callers foreach over every cached pair; the live per-item dictionaries are
            /// handed out, not copies.
            /// </summary>
            public IEnumerator<KeyValuePair<Key, Dictionary<long, LockInfo>>> GetEnumerator()
            {
                return mCache.GetEnumerator();
            }

            public bool Contains(RepositorySpec repSpec, long workingBranchId)
            {
                return mCache.ContainsKey(new Key(repSpec, workingBranchId));
            }

            public bool TryGetLocks(RepositorySpec repSpec, long workingBranchId, out Dictionary<long, LockInfo> locksByItem)
            {
                return mCache.TryGetValue(new Key(repSpec, workingBranchId), out locksByItem);
            }

            public void AddLocks(RepositorySpec repSpec, long workingBranchId, IList<LockInfo> lockInfos)
            {
                Key key = new Key(repSpec, workingBranchId);

                Dictionary<long, LockInfo> locksByItem;
                // The entry is created before the empty check, so a null or empty lock list still
                // marks the pair as fetched.
                if (!mCache.TryGetValue(key, out locksByItem))
                {
                    locksByItem = new Dictionary<long, LockInfo>();
                    mCache.Add(key, locksByItem);
                }

                if (lockInfos == null || lockInfos.Count == 0)
                {
                    return;
                }

                foreach (LockInfo lockInfo in lockInfos)
                {
                    // Dictionary.Add throws ArgumentException on a duplicate item id, whether
                    // within one list or across two AddLocks calls for the same pair.
                    locksByItem.Add(lockInfo.ItemId, lockInfo);
                }
            }
        }

        static IList<LockInfo> GetLocksForRepo(RepositorySpec repSpec, long workingBranchId)
        {
            try
            {
                // The spec is resolved first because ListLocks takes the numeric repository id,
                // and the lock handler is chosen by the resolved server.
                RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
                return GetLockHandler(repInfo.Server).ListLocks(
                    repInfo.Id, workingBranchId, ListLockOptions.All);
            }
            catch (Exception ex)
            {
                if (!CmSocketError.IsUnreachableServerError(ex) &&
                    !IsListLocksByRepNotSupportedException(ex))
                    throw;

                // This null becomes an empty cached entry in AddLocks.
                return null;
            }
        }

        static bool IsListLocksByRepNotSupportedException(Exception ex)
        {
            if (!(ex is CmException))
                return false;

            // The unsupported case is recognized by its key message, not by exception type.
            return ((CmException)ex).KeyMessage == "LIST_LOCKS_BY_REP_NOT_SUPPORTED";
        }

        static ILockHandler GetLockHandler(string server)
        {
            return CmConnection.Get().GetLockHandler(server);
        }
    }
}
