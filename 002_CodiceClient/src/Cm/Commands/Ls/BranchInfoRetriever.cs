/*
 * Caches branch information per repository spec and branch id, so listing code can attach branch
 * data to revisions without one server call per revision. The flow is to feed each revision to a
 * BranchIds collector, turn it into LoadInfo entries with ToLoadInfo, bulk-fill the cache with
 * Load, and then query GetBranchInfo. GetBranchInfo falls back to a single-branch server call for
 * anything Load did not bring. Specs are matched by server and name through RepSpecComparer, and a
 * branch whose single lookup threw is remembered as null so it is not requested again.
 */
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.Client.Commands.WkTree;

using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.Cm.Commands.Ls
{
    internal class BranchInfoRetriever
    {
        /// <summary>
        /// Answers from the cache first, and a cached null for a branch whose earlier lookup failed
        /// also returns at once as null. On a miss it asks the branch handler of the spec's server,
        /// passing the revision's own repository id rather than anything taken from the spec.
        /// </summary>
        internal BranchInfo GetBranchInfo(
            RepositorySpec repSpec,
            RevisionInfo revInfo)
        {
            if (revInfo == null ||
                repSpec == null)
                return null;

            // A branch id of -1 gives null without touching the cache or the server.
            if (revInfo.BranchId == -1)
                return null;

            BranchInfo result = null;

            Dictionary<long, BranchInfo> branchInfosByBranchId;

            // branchInfosByBranchId stays null while the spec has no cache entry, and the code
            // below creates it lazily.
            if (mBranchInfos.TryGetValue(
                repSpec, out branchInfosByBranchId))
            {
                if (branchInfosByBranchId.TryGetValue(
                    revInfo.BranchId, out result))
                    return result;
            }

            IBranchHandler branchHandler = CmConnection.Get().GetBranchHandler(repSpec.Server);
            try
            {
                result = branchHandler.GetBranchInfo(revInfo.RepId, revInfo.BranchId);

                // A null answer is not cached, so the same branch is asked for again on the next
                // call.
                if (result != null)
                {
                    if (branchInfosByBranchId == null)
                    {
                        branchInfosByBranchId = new Dictionary<long, BranchInfo>();
                        mBranchInfos.Add(repSpec, branchInfosByBranchId);
                    }

                    // The entry is keyed by the returned branch's Id, not by revInfo.BranchId.
                    branchInfosByBranchId.Add(
                        result.Id,
                        result);
                }
            }
            catch (System.Exception)
            {
                // A throwing lookup is swallowed, and the caller just gets null.
                if (branchInfosByBranchId == null)
                {
                    branchInfosByBranchId = new Dictionary<long, BranchInfo>();
                    mBranchInfos.Add(repSpec, branchInfosByBranchId);
                }

                // Add the branchId not found in order to avoid trying
                // to retrieve it in the future.
                branchInfosByBranchId.Add(revInfo.BranchId, null);
            }

            return result;
        }

        /// <summary>
        /// Bulk-fills the cache with one GetBranchInfos request per spec. Dictionary.Add throws on
        /// a duplicate key, so each spec must not be cached yet: Load has to run before
        /// GetBranchInfo adds entries for the same spec, and each spec may appear only once.
        /// </summary>
        internal void Load(List<LoadInfo> loadInfoList)
        {
            SpecResolver resolver = new SpecResolver();
            foreach (LoadInfo loadInfo in loadInfoList)
            {
                IBranchHandler branchHandler = CmConnection.Get().GetBranchHandler(loadInfo.RepSpec.Server);

                RepositoryInfo repInfo = resolver.GetRepInfo(
                    loadInfo.RepSpec, false);
                // A spec that does not resolve to a repository gets no cache entry, so its
                // branches are later fetched one at a time by GetBranchInfo.
                if (repInfo == null)
                    continue;

                List<BranchInfo> branchInfos = branchHandler.GetBranchInfos(
                        repInfo.Id, loadInfo.BranchIds);

                Dictionary<long, BranchInfo> branchInfosByBranchId = new Dictionary<long, BranchInfo>();
                mBranchInfos.Add(loadInfo.RepSpec, branchInfosByBranchId);

                foreach (BranchInfo branchInfo in branchInfos)
                {
                    branchInfosByBranchId.Add(
                        branchInfo.Id,
                        branchInfo);
                }
            }
        }

        internal class LoadInfo
        {
            internal RepositorySpec RepSpec;
            internal List<long> BranchIds;
        }

        /// <summary>
        /// The outer key is the repository spec, compared by server and name, and the inner key is
        /// the branch id. A null value marks a branch whose lookup failed.
        /// </summary>
        readonly Dictionary<RepositorySpec, Dictionary<long, BranchInfo>>
            mBranchInfos = new Dictionary<RepositorySpec, Dictionary<long, BranchInfo>>(
                new RepSpecComparer());

        /// <summary>
        /// Collects the distinct branch ids seen per repository spec, to build the LoadInfo list
        /// that Load consumes.
        /// </summary>
        internal class BranchIds
        {
            internal void Add(
                RepositorySpec repSpec,
                RevisionInfo revInfo)
            {
                if (repSpec == null)
                    return;
                if (revInfo == null)
                    return;

                Dictionary<long, long> reps;

                if (!mResult.TryGetValue(repSpec, out reps))
                {
                    reps = new Dictionary<long, long>();
                    mResult.Add(repSpec, reps);
                }

                // Repeated ids are ignored, so three revisions on branch 5 add 5 once.
                if (reps.ContainsKey(revInfo.BranchId))
                    return;

                // The inner dictionary serves as a set, with the branch id as both key and value.
                reps.Add(revInfo.BranchId, revInfo.BranchId);
            }

            /// <summary>
            /// Produces one LoadInfo per collected spec, carrying that spec's distinct branch ids.
            /// </summary>
            internal List<LoadInfo> ToLoadInfo()
            {
                List<LoadInfo> result = new List<LoadInfo>();
                foreach (RepositorySpec repSpec in mResult.Keys)
                {
                    Dictionary<long, long> branchIds = mResult[repSpec];

                    var item = new LoadInfo();
                    item.BranchIds = new List<long>(branchIds.Keys);
                    item.RepSpec = repSpec;
                    result.Add(item);
                }
                return result;
            }

            Dictionary<RepositorySpec, Dictionary<long, long>> mResult =
                new Dictionary<RepositorySpec, Dictionary<long, long>>(new RepSpecComparer());
        }

        /// <summary>
        /// Two specs are equal when both Server and Name match. Hashing only Name keeps equal specs
        /// in one bucket, and specs with the same name on different servers share a hash but stay
        /// distinct keys.
        /// </summary>
        class RepSpecComparer : IEqualityComparer<RepositorySpec>
        {
            bool IEqualityComparer<RepositorySpec>.Equals(RepositorySpec x, RepositorySpec y)
            {
                return x.Server == y.Server && x.Name == y.Name;
            }

            int IEqualityComparer<RepositorySpec>.GetHashCode(RepositorySpec obj)
            {
                return obj.Name.GetHashCode();
            }
        }
    }
}
