/*
 * Finds which lockable workspace nodes have a server lock on their mount's working branch.
 * GetLocksInfo walks the candidates grouped by mount. For each mount, FillMountLocks narrows the
 * candidates with the repository's lock rule and adds the survivors to the caller's
 * allLockableItems set. It then queries the server for locks on the working branch and matches the
 * locks to nodes by item id in one shared result dictionary.
 */
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.Client.Common.GameUI;
using Codice.Client.Common.Locks;
using Codice.CM.Common;
using Codice.CM.Common.Lock;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer;

namespace Codice.Client.GameUI.Status
{
    internal static class LocksSearcher
    {
        internal static Dictionary<ConfigurationTreeNode, LockInfo> GetLocksInfo(
            WorkspaceInfo wkInfo,
            Dictionary<MountPointWithPath, IList<ConfigurationTreeNode>> locksCandidates,
            StatusHeadCache headCache,
            HashSet<ConfigurationTreeNode> allLockableItems)
        {
            Dictionary<ConfigurationTreeNode, LockInfo> result =
                new Dictionary<ConfigurationTreeNode, LockInfo>(
                new ConfigurationTreeNodeMountItemEqualityComparer());

            // One container is passed to every mount's query and read back by repository and
            // branch id.
            ServerLocks.ForWorkingBranchOnRepoByItem locksForWorkingBranchOnRepoByItem =
                new ServerLocks.ForWorkingBranchOnRepoByItem();

            foreach (KeyValuePair<MountPointWithPath, IList<ConfigurationTreeNode>> entry in
                locksCandidates)
                FillMountLocks(
                    wkInfo, entry.Key, entry.Value, locksForWorkingBranchOnRepoByItem,
                    headCache, result, allLockableItems);

            return result;
        }

        static void FillMountLocks(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            IList<ConfigurationTreeNode> candidates,
            ServerLocks.ForWorkingBranchOnRepoByItem locksForWorkingBranchOnRepoByItem,
            StatusHeadCache headCache,
            Dictionary<ConfigurationTreeNode, LockInfo> locks,
            HashSet<ConfigurationTreeNode> allLockableItems)
        {
            // Each early return below skips only this mount; the other mounts are still processed.
            if (candidates.Count == 0)
                return;

            // A repository without a lock rule adds neither lockable items nor locks.
            LockRule lockRule = ServerLocks.GetLockRule(mount.RepSpec);
            if (lockRule == null)
                return;

            candidates = GetLockableCandidates(candidates, lockRule, headCache);
            if (candidates.Count == 0)
                return;

            // These are recorded before the branch and lock lookups, so a node counts as lockable
            // even when its mount has no working branch or no locks.
            foreach (ConfigurationTreeNode candidate in candidates)
                allLockableItems.Add(candidate);

            BranchInfo wkBranch = CheckoutBranchSolver.Get(wkInfo).
                GetWorkingBranchWithoutBranchExpansionByMount(mount);
            if (wkBranch == null)
                return;

            ServerLocks.GetLocksForRepoByItemId(
                mount.RepSpec,
                wkBranch.Id,
                locksForWorkingBranchOnRepoByItem);

            Dictionary<long, LockInfo> locksById;

            if (!locksForWorkingBranchOnRepoByItem.TryGetLocks(
                mount.RepSpec, wkBranch.Id, out locksById))
                return;

            if (locksById.Count == 0)
                return;

            foreach (ConfigurationTreeNode node in candidates)
            {
                LockInfo lockInfo;
                // Matching uses the revision's item id. A node without a lock is left out of the
                // result rather than mapped to null.
                if (!locksById.TryGetValue(node.RevInfo.ItemId, out lockInfo))
                    continue;

                locks[node] = lockInfo;
            }
        }

        static IList<ConfigurationTreeNode> GetLockableCandidates(
            IList<ConfigurationTreeNode> candidates, LockRule lockRule, StatusHeadCache headCache)
        {
            IList<ConfigurationTreeNode> result = new List<ConfigurationTreeNode>();
            LockedFilesFilter filter = new LockedFilesFilter(lockRule.Rules);

            foreach (ConfigurationTreeNode node in candidates)
            {
                // A node whose mount-relative path can't be resolved is kept as lockable without
                // testing it against the rule.
                string cmPath = headCache.GetMountRelativeCmPath(node);
                if (cmPath == null)
                {
                    result.Add(node);
                    continue;
                }

                if (filter.IsLockable(cmPath))
                    result.Add(node);
            }

            return result;
        }
    }
}
