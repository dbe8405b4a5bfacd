/*
 * Caches BranchInfo objects in one process-wide instance, keyed by branch id, repository name and
 * server id, so repeated lookups skip the branch handler. Single lookups go through DoGetBranch,
 * which fetches on a miss while holding the lock. Batch lookups in DoGetBranches read cached
 * entries under the lock, fetch the rest in one call outside it, then store them. A null stored
 * for a branch that failed to load is returned as is by single lookups but fetched again by batch
 * lookups. Entries stay until InvalidateBranchEntry or InvalidateAll removes them.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class BranchCache
    {
        /// <summary>
        /// Keys come from BuildHash, and values may be null (see DoGetBranch). Every read and write
        /// locks on this dictionary.
        /// </summary>
        Dictionary<string, BranchInfo> mBranches = new Dictionary<string, BranchInfo>();

        static BranchCache mInstance;

        /// <summary>
        /// Created on first use; every static member works on this one instance.
        /// </summary>
        static BranchCache Get()
        {
            if (mInstance == null)
                mInstance = new BranchCache();
            return mInstance;
        }

        public static BranchInfo GetBranch(RepositoryInfo repInfo, RevisionInfo revInfo)
        {
            return GetBranch(repInfo, revInfo.BranchId);
        }

        public static BranchInfo GetBranch(RepositoryInfo repInfo, long branchId)
        {
            return Get().DoGetBranch(repInfo, branchId);
        }

        /// <summary>
        /// Returns null when the branch id is -1, the branch is not found, or it failed to load
        /// earlier.
        /// </summary>
        public static string GetBranchName(RepositoryInfo repInfo, RevisionInfo revInfo)
        {
            BranchInfo branch = Get().DoGetBranch(repInfo, revInfo.BranchId);
            if (branch != null)
            {
                return branch.Name;
            }

            return null;
        }

        /// <summary>
        /// A null repository, a null list or an empty list returns a new empty list without
        /// touching the cache.
        /// </summary>
        public static List<BranchInfo> GetBranches(RepositoryInfo repInfo, List<long> brIds)
        {
            if (repInfo == null || brIds == null || brIds.Count == 0)
                return new List<BranchInfo>();

            return Get().DoGetBranches(repInfo, brIds);
        }

        public static void InvalidateBranchEntry(RepositoryInfo repInfo, BranchInfo brInfo)
        {
            Get().DoInvalidateBranchEntry(repInfo, brInfo);
        }

        public static void InvalidateAll()
        {
            BranchCache cache = Get();
            lock (cache.mBranches)
                cache.mBranches.Clear();
        }

        /// <summary>
        /// The result lists cached branches first and fetched ones after, not in the order of
        /// brIds. Ids the server doesn't return are simply missing from the result.
        /// </summary>
        List<BranchInfo> DoGetBranches(RepositoryInfo repInfo, List<long> brIds)
        {
            // Keys are built before taking the lock. Duplicate ids collapse into one entry: [5, 7,
            // 5] gives keys for 5 and 7 only, so each branch appears at most once.
            var cacheKeysDictionary = new Dictionary<long, string>(brIds.Count);
            foreach (long brId in brIds)
                cacheKeysDictionary[brId] = BuildHash(repInfo.Name, repInfo.Server, brId);

            var cachedBranches = new List<BranchInfo>();
            lock (mBranches)
            {
                foreach (var brId in brIds)
                {
                    string cacheKey;
                    if (!cacheKeysDictionary.TryGetValue(brId, out cacheKey))
                        continue;
                    BranchInfo cachedBranchInfo;
                    if (!mBranches.TryGetValue(cacheKey, out cachedBranchInfo) || cachedBranchInfo == null)
                        continue;

                    cachedBranches.Add(cachedBranchInfo);
                    // Removing cache hits leaves only the misses, and their keys become the fetch
                    // list below.
                    cacheKeysDictionary.Remove(brId);
                }
            }

            if (cacheKeysDictionary.Count == 0)
                return cachedBranches;

            IBranchHandler branchHandler = CmConnection.Get().GetBranchHandler(repInfo.Server);
            // This remote call runs outside the lock, so other threads can use the cache while it
            // waits.
            List<BranchInfo> fetchedBranches = branchHandler.GetBranchInfos(
                repInfo.Id, new List<long>(cacheKeysDictionary.Keys));

            if (fetchedBranches.Count == 0)
                return cachedBranches;

            lock (mBranches)
            {
                foreach (var fetchedBranch in fetchedBranches)
                {
                    if (fetchedBranch == null)
                        continue;

                    string cacheKey;
                    // Returned branches whose id was not requested are ignored.
                    if (!cacheKeysDictionary.TryGetValue(fetchedBranch.Id, out cacheKey))
                        continue;

                    cachedBranches.Add(fetchedBranch);
                    // An entry may hold null after a failed DoGetBranch. That null is skipped
                    // in the first lock, so the id is fetched and a fetch overwrites it.
                    mBranches[cacheKey] = fetchedBranch;
                }
            }

            return cachedBranches;
        }

        /// <summary>
        /// A null repository or a -1 id returns null and stores nothing. A cache hit returns the
        /// stored value, which may be null.
        /// </summary>
        BranchInfo DoGetBranch(RepositoryInfo repInfo, long branchId)
        {
            if (repInfo == null)
                return null;
            if (branchId == -1)
                return null;

            string hash = BuildHash(repInfo.Name, repInfo.Server, branchId);
            lock (mBranches)
            {
                BranchInfo result;

                if (mBranches.TryGetValue(hash, out result))
                    return result;

                try
                {
                    IBranchHandler branchHandler = CmConnection.Get().GetBranchHandler(repInfo.Server);
                    result = branchHandler.GetBranchInfo(repInfo.Id, branchId);
                    // A null answer is not stored, so the next lookup asks the server again.
                    if (result != null)
                        mBranches.Add(hash, result);
                    return result;
                }
                catch (Exception e)
                {
                    // Avoid asking several times for a wrong branch. It could happen if we
                    // try to ask for cs:X@repname and X is the csetid in a different
                    // registered repository with the same name.

                    if (CmSocketError.IsSocketException(e))
                        throw;

                    // This null stays until InvalidateBranchEntry or InvalidateAll removes it.
                    // Socket errors are rethrown above without storing anything, so they are
                    // retried.
                    mBranches.Add(hash, null);
                    return null;
                }
            }
        }

        /// <summary>
        /// Takes the same lock that the read paths take.
        /// </summary>
        void DoInvalidateBranchEntry(RepositoryInfo repInfo, BranchInfo brInfo)
        {
            // Only brInfo.Id is used, with the same key format as the read paths.
            string hash = BuildHash(repInfo.Name, repInfo.Server, brInfo.Id);
            lock (mBranches)
                mBranches.Remove(hash);
        }

        /// <summary>
        /// Example: branch 12 in repository "main" on a server whose id is S gives the key
        /// "12@main@S".
        /// </summary>
        string BuildHash(string name, string server, long brId)
        {
            return string.Format("{0}@{1}@{2}", brId, name,
                ServerLocator.Get().GetServerId(server));
        }
    }
}
