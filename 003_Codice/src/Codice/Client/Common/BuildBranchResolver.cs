/*
 * Prepares a BranchResolver for a list of diffs by preloading the branches of every changeset that
 * appears as a merge source in those diffs, grouped by the repository of each diff's mount.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public static class BuildBranchResolver
    {
        public static BranchResolver ForDiffs(List<ClientDiff> diffs)
        {
            Dictionary<RepositorySpec, HashSet<long>> branchIdsByRepository =
                GetBranchIdsByRepository(diffs);

            // With nothing to preload, a plain empty resolver is returned, avoiding any server
            // call.
            if (branchIdsByRepository.Count == 0)
                return new BranchResolver();

            return BranchResolver.BuildPreCachedBranchResolver(branchIdsByRepository);
        }

        static Dictionary<RepositorySpec, HashSet<long>> GetBranchIdsByRepository(
            List<ClientDiff> diffs)
        {
            Dictionary<RepositorySpec, HashSet<long>> branchIdsByRepository =
                new Dictionary<RepositorySpec, HashSet<long>>();

            foreach (ClientDiff diff in diffs)
            {
                // Diffs without merge data are skipped before their repository is registered, so
                // such repositories get no entry at all.
                if (diff.ItemMerge == null)
                    continue;

                if (diff.ItemMerge.Merges.Count == 0)
                    continue;

                RepositorySpec repSpec = diff.Mount.RepSpec;

                HashSet<long> branchIds;

                if (!branchIdsByRepository.TryGetValue(repSpec, out branchIds))
                {
                    branchIds = new HashSet<long>();
                    branchIdsByRepository[repSpec] = branchIds;
                }

                foreach (RevisionMerge rm in diff.ItemMerge.Merges)
                {
                    // Merge sources that are not changesets are ignored. If all of them are, the
                    // repository keeps an empty set, which the pre-cached build skips.
                    ChangesetInfo csetInfo = rm.Link.SourceObject as ChangesetInfo;

                    if (csetInfo == null)
                        continue;

                    if (branchIds.Contains(csetInfo.BranchId))
                        continue;

                    branchIds.Add(csetInfo.BranchId);
                }
            }

            return branchIdsByRepository;
        }
    }
}
