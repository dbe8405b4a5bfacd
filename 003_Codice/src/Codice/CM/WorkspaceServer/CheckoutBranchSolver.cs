/*
 * Works out which branch is checked out for a path or mount point in a workspace. The workspace
 * root's branch comes from the checkout rule of the selector entry for the root's repository. An
 * xlinked mount is resolved by walking its parent mounts from the root down, expanding each
 * xlink's branch from its parent's branch. Solvers are shared per workspace client path in a
 * locked static dictionary. An optional per-mount cache of resolved branches, switched on and off
 * by callers, also decides whether the xlink finder and rules updater are kept between calls.
 * Unresolved results come back as null, or as -1 for ids.
 */
namespace Codice.CM.WorkspaceServer
{
    public class CheckoutBranchSolver : Codice.Client.Commands.IWorkingBranchIdResolver
    {
        public CheckoutBranchSolver(Codice.CM.Common.WorkspaceInfo wkInfo)
        {
            mWkInfo = wkInfo;
            mMainBrIdCache = new Codice.CM.WorkspaceServer.BranchExpansion.WorkspaceMainBranchIdCache(wkInfo);
        }

        /// <summary>
        /// Looks up the shared solver by client path. If the entry found belongs to a different
        /// workspace id at that same path, it is replaced by a fresh solver, so caches built for
        /// the old workspace are not reused.
        /// </summary>
        public static CheckoutBranchSolver Get(Codice.CM.Common.WorkspaceInfo wkInfo)
        {
            CheckoutBranchSolver solver;
            lock (mSyncRoot)
            {
                if (!mCoBrSolvers.TryGetValue(wkInfo.ClientPath, out solver))
                {
                    solver = new CheckoutBranchSolver(wkInfo);
                    mCoBrSolvers.Add(wkInfo.ClientPath, solver);
                }

                if (solver.mWkInfo.Id != wkInfo.Id)
                {
                    solver = new CheckoutBranchSolver(wkInfo);
                    mCoBrSolvers[wkInfo.ClientPath] = solver;
                }
            }

            return solver;
        }

        /// <summary>
        /// Drops the shared solver, so the next Get builds a new one with empty caches.
        /// </summary>
        internal static void Remove(Codice.CM.Common.WorkspaceInfo wkInfo)
        {
            lock (mSyncRoot)
            {
                mCoBrSolvers.Remove(wkInfo.ClientPath);
            }
        }

        /// <summary>
        /// The cache exists only while mSolvedBranches is non-null, so calling this twice keeps the
        /// entries already stored.
        /// </summary>
        public void EnableResolvedBranchCache()
        {
            if (IsCacheEnabled())
                return;

            mSolvedBranches = new System.Collections.Generic.Dictionary<Codice.CM.Common.Mount.MountPointId,
                Codice.CM.Common.BranchInfo>();
        }

        /// <summary>
        /// Also forgets the cached xlink finder and rules updater, so later calls build new ones
        /// per resolution.
        /// </summary>
        public void DisableResolverdBranchCache()
        {
            if (!IsCacheEnabled())
                return;

            if (mSolvedBranches != null)
                mSolvedBranches.Clear();

            mRulesUpdater = null;
            mXlinkFinder = null;
            mSolvedBranches = null;
        }

        /// <summary>
        /// Returns -1 when the path lies in no known mount point.
        /// </summary>
        public long GetWorkingBranchIdWithBranchExpansionByPath(string path)
        {
            Codice.CM.Common.Mount.MountPointWithPath mount = GetMountPointFromPath(path);
            if (mount == null)
                return -1;

            return GetWorkingBranchIdWithBranchExpansionByMount(mount);
        }

        public long GetWorkingBranchIdWithBranchExpansionByMount(
            Codice.CM.Common.Mount.MountPointWithPath mount)
        {
            if (mount == null)
                return -1;

            long wkMainBrId;
            // Only the workspace root uses the main-branch-id cache. After a miss, the resolved id
            // is stored, including -1 when no branch was found.
            if (mount.IsWorkspaceRoot && mMainBrIdCache.TryGetWorkspaceMainBranchId(out wkMainBrId))
                return wkMainBrId;

            Codice.CM.Common.BranchInfo mtBrInfo = GetMountWorkingBranch(mount, true);
            wkMainBrId = (mtBrInfo == null) ? -1 : mtBrInfo.Id;

            if (mount.IsWorkspaceRoot)
                mMainBrIdCache.SetWorkspaceMainBranchId(wkMainBrId);

            return wkMainBrId;
        }

        public Codice.CM.Common.BranchInfo GetWorkingBranchWithBranchExpansionByPath(string path)
        {
            return GetPathWorkingBranch(path, true);
        }

        public Codice.CM.Common.BranchInfo GetWorkingBranchWithoutBranchExpansionByMount(
            Codice.CM.Common.Mount.MountPointWithPath mount)
        {
            return GetMountWorkingBranch(mount, false);
        }

        public Codice.CM.Common.BranchInfo GetWorkingBranchWithoutBranchExpansionByPath(string path)
        {
            return GetPathWorkingBranch(path, false);
        }

        internal Codice.CM.Common.BranchInfo GetWorkingBranchWithBranchExpansionByMount(
            Codice.CM.Common.Mount.MountPointWithPath mount)
        {
            return GetMountWorkingBranch(mount, true);
        }

        /// <summary>
        /// Does nothing while the cache is disabled or the branch is null, so failed resolutions
        /// are never stored and are retried on the next call.
        /// </summary>
        internal void SetCheckoutBranchToCache(
            Codice.CM.Common.Mount.MountPointWithPath mount,
            Codice.CM.Common.BranchInfo brInfo)
        {
            if (mSolvedBranches == null)
                return;

            if (brInfo == null)
                return;

            mSolvedBranches[mount.Id] = brInfo;
        }

        /// <summary>
        /// Returns null when the path maps to no mount; the flag only matters for xlinked mounts.
        /// </summary>
        internal Codice.CM.Common.BranchInfo GetPathWorkingBranch(string path, bool bAllowBranchExpansion)
        {
            Codice.CM.Common.Mount.MountPointWithPath mount = GetMountPointFromPath(path);
            if (mount == null)
                return null;

            return GetMountWorkingBranch(mount, bAllowBranchExpansion);
        }

        /// <summary>
        /// Turns the client path into a repository path relative to the workspace's client path,
        /// then asks the workspace tree handler for the mount holding it.
        /// </summary>
        Codice.CM.Common.Mount.MountPointWithPath GetMountPointFromPath(string path)
        {
            return GetMountPointFromCmPath(
                Codice.Client.Common.WorkspacePath.ClientToCM(path, mWkInfo.ClientPath));
        }

        Codice.CM.Common.Mount.MountPointWithPath GetMountPointFromCmPath(string cmPath)
        {
            return Codice.CM.WorkspaceServer.WorkspaceTreeHandler.Get().GetMountPointFromCmPath(
                mWkInfo, cmPath);
        }

        /// <summary>
        /// The root is always resolved through the selector and ignores the expansion flag; every
        /// other mount goes through xlink expansion.
        /// </summary>
        Codice.CM.Common.BranchInfo GetMountWorkingBranch(
            Codice.CM.Common.Mount.MountPointWithPath mount,
            bool bAllowBranchExpansion)
        {
            if (mount.IsWorkspaceRoot)
                return GetMainCheckoutBranchInfo(mount);

            return GetXlinkExpansionBranchInfo(mount, bAllowBranchExpansion);
        }

        /// <summary>
        /// Steps are: solved-branch cache, workspace selector, the entry for the root's repository,
        /// the rule for "/", then a lookup of the branch by name.
        /// </summary>
        Codice.CM.Common.BranchInfo GetMainCheckoutBranchInfo(
            Codice.CM.Common.Mount.MountPointWithPath rootMount)
        {
            Codice.CM.Common.BranchInfo brInfo = GetCheckoutBranchFromCache(rootMount);
            if (brInfo != null)
                return brInfo;

            Codice.CM.Common.Selectors.WorkspaceSelector wkSelector =
                Codice.CM.WorkspaceServer.SelectorHandler.Get().GetSelector(
                    mWkInfo, false);

            Codice.CM.Common.Selectors.RepositorySelector repSelector =
                FindSelectorRule(rootMount, wkSelector);

            // Null when no selector entry matches the root's repository or when that entry has no
            // item rules, which also keeps the "/" lookup below from seeing an empty rule list.
            if (repSelector == null || repSelector.items == null || repSelector.items.Length == 0)
                return null;

            Codice.CM.Common.Selectors.ItemSelector itemSelector =
                GetSelectorRuleForCmPath(repSelector, "/");

            brInfo = GetBranchInfo(rootMount, itemSelector);

            SetCheckoutBranchToCache(rootMount, brInfo);

            return brInfo;
        }

        /// <summary>
        /// Returns the first selector entry whose name resolves to a spec equal to the mount's, so
        /// selector order decides when several match.
        /// </summary>
        Codice.CM.Common.Selectors.RepositorySelector FindSelectorRule(
            Codice.CM.Common.Mount.MountPointWithPath mount,
            Codice.CM.Common.Selectors.WorkspaceSelector userSelector)
        {
            foreach (Codice.CM.Common.Selectors.RepositorySelector repSelector in
                userSelector.Selectors)
            {
                Codice.CM.Common.RepositorySpec repSpec =
                    Codice.CM.WorkspaceServer.SelectorHandler.Get().GetSelectorRepSpec(repSelector.name);

                if (mount.RepSpec.Equals(repSpec))
                    return repSelector;
            }

            return null;
        }

        /// <summary>
        /// A single rule applies to any path. With several rules, the path is first made relative
        /// to the entry's mount when one is set, and the first rule whose path contains it wins.
        /// Null is returned for an empty path or when no rule matches.
        /// </summary>
        Codice.CM.Common.Selectors.ItemSelector GetSelectorRuleForCmPath(
            Codice.CM.Common.Selectors.RepositorySelector repRules,
            string cmPath)
        {
            if (string.IsNullOrEmpty(cmPath) || repRules.items.Length == 0)
                return null;

            if (repRules.items.Length == 1)
                return repRules.items[0];

            if (repRules.mount != null && repRules.mount != string.Empty)
            {
                cmPath = Codice.Client.Common.WorkspacePath.ExtractRepositoryMountPath(
                    repRules.mount, cmPath);
            }

            foreach (Codice.CM.Common.Selectors.ItemSelector item in repRules.items)
            {
                if (Codice.Client.Common.WorkspacePath.InCmPath(cmPath, item.path))
                    return item;
            }

            return null;
        }

        /// <summary>
        /// Returns null when the rule names no checkout branch. Otherwise it resolves the mount's
        /// repository and asks that repository's server for the branch with that name.
        /// </summary>
        Codice.CM.Common.BranchInfo GetBranchInfo(
            Codice.CM.Common.Mount.MountPointWithPath mount,
            Codice.CM.Common.Selectors.ItemSelector itemRule)
        {
            if (itemRule == null || itemRule.checkout == null || string.IsNullOrEmpty(itemRule.checkout.name))
            {
                return null;
            }

            string coBrName = itemRule.checkout.name;

            Codice.CM.Common.RepositoryInfo repInfo =
                Codice.Client.Common.RepositorySpecResolverProvider.Get().GetRepInfo(mount.RepSpec);

            return
                Codice.Client.Common.CmConnection.Get().GetBranchHandler(repInfo.Server).
                GetBranchInfoByName(repInfo.Id, coBrName);
        }

        /// <summary>
        /// Example: if the parent list is [root, A], root's branch is resolved first, then A's
        /// branch from root's, then this mount's branch from A's.
        /// </summary>
        Codice.CM.Common.BranchInfo GetXlinkExpansionBranchInfo(
            Codice.CM.Common.Mount.MountPointWithPath xlinkMount,
            bool bAllowBranchExpansion)
        {
            Codice.CM.Common.BranchInfo brInfo = GetCheckoutBranchFromCache(xlinkMount);
            if (brInfo != null)
                return brInfo;

            System.Collections.Generic.IList<Codice.CM.Common.Mount.MountPointWithPath> mounts =
                GetMountPointsParentsOfFromRootToBottom(xlinkMount);

            // The chain relies on the workspace tree listing the workspace root first; a missing
            // tree gives null here and fails the assertion.
            Codice.CM.Common.CmAssert.AssertFalse(mounts == null || mounts.Count == 0);
            Codice.CM.Common.CmAssert.AssertTrue(mounts[0].IsWorkspaceRoot);

            Codice.CM.Common.BranchInfo rootBrInfo = GetMainCheckoutBranchInfo(mounts[0]);
            if (rootBrInfo == null)
                return null;

            // The finder and updater are fetched once and shared by every step of the chain.
            IClientXlinkFinder xlinkFinder = GetClientXlinkFinder();
            Codice.Client.Common.Xlinks.XlinkBranchExpander.IExpansionRulesUpdater rulesUpdater =
                GetRulesUpdater();

            Codice.CM.Common.BranchInfo parentRepBrInfo = rootBrInfo;
            // Index 0 is the root, already resolved above. Any intermediate mount that fails to
            // resolve stops the chain with null.
            for (int i = 1; i < mounts.Count; i++)
            {
                parentRepBrInfo = GetXlinkExpansionBranchInfo(
                    mounts[i],
                    rootBrInfo,
                    parentRepBrInfo,
                    bAllowBranchExpansion,
                    xlinkFinder,
                    rulesUpdater);

                if (parentRepBrInfo == null)
                    return null;
            }

            brInfo = GetXlinkBranchInfo(
                xlinkMount,
                rootBrInfo,
                parentRepBrInfo,
                bAllowBranchExpansion,
                xlinkFinder,
                rulesUpdater);

            // Only a found branch is cached for this mount.
            if (brInfo != null)
                SetCheckoutBranchToCache(xlinkMount, brInfo);

            return brInfo;
        }

        /// <summary>
        /// Resolves one intermediate mount, reusing its cached branch when present. With the cache
        /// on, mounts under the same xlink then do not re-expand their common parents.
        /// </summary>
        Codice.CM.Common.BranchInfo GetXlinkExpansionBranchInfo(
            Codice.CM.Common.Mount.MountPointWithPath xlinkMount,
            Codice.CM.Common.BranchInfo rootBrInfo,
            Codice.CM.Common.BranchInfo parentRepBrInfo,
            bool bAllowBranchExpansion,
            IClientXlinkFinder xlinkFinder,
            Codice.Client.Common.Xlinks.XlinkBranchExpander.IExpansionRulesUpdater rulesUpdater)
        {
            Codice.CM.Common.BranchInfo brInfo = GetCheckoutBranchFromCache(xlinkMount);
            if (brInfo != null)
                return brInfo;

            brInfo = GetXlinkBranchInfo(
                xlinkMount,
                rootBrInfo,
                parentRepBrInfo,
                bAllowBranchExpansion,
                xlinkFinder,
                rulesUpdater);

            if (brInfo != null)
                SetCheckoutBranchToCache(xlinkMount, brInfo);

            return brInfo;
        }

        /// <summary>
        /// Passes the mount path, the mount's xlink from the finder, the root and parent branches,
        /// and the expansion flag to the client expander, which produces the branch.
        /// </summary>
        Codice.CM.Common.BranchInfo GetXlinkBranchInfo(
            Codice.CM.Common.Mount.MountPointWithPath xlinkMount,
            Codice.CM.Common.BranchInfo rootBrInfo,
            Codice.CM.Common.BranchInfo parentRepBrInfo,
            bool bAllowBranchExpansion,
            IClientXlinkFinder xlinkFinder,
            Codice.Client.Common.Xlinks.XlinkBranchExpander.IExpansionRulesUpdater rulesUpdater)
        {
            return Codice.Client.Common.Xlinks.ClientXlinkBranchExpander.GetXlinkExpansionBranchInfo(
                xlinkMount.MountPath,
                xlinkFinder.GetClientXlink(xlinkMount),
                rootBrInfo,
                parentRepBrInfo,
                bAllowBranchExpansion,
                rulesUpdater);
        }

        /// <summary>
        /// Returns null when no workspace tree is cached for this workspace.
        /// </summary>
        System.Collections.Generic.IList<
            Codice.CM.Common.Mount.MountPointWithPath> GetMountPointsParentsOfFromRootToBottom(
            Codice.CM.Common.Mount.MountPointWithPath xlinkMount)
        {
            Codice.CM.WorkspaceServer.Tree.WorkspaceTree workspaceTree =
                Codice.CM.WorkspaceServer.Tree.WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);
            if (workspaceTree == null)
                return null;

            return workspaceTree.GetMountPointsParentsOfFromRootToBottom(xlinkMount.MountPath);
        }

        Codice.CM.Common.BranchInfo GetCheckoutBranchFromCache(
            Codice.CM.Common.Mount.MountPointWithPath mount)
        {
            if (mSolvedBranches == null)
                return null;

            Codice.CM.Common.BranchInfo brInfo;
            if (mSolvedBranches.TryGetValue(mount.Id, out brInfo))
                return brInfo;

            return null;
        }

        /// <summary>
        /// The updater is kept only while the cache is enabled; otherwise a new one is built on
        /// each call.
        /// </summary>
        Codice.Client.Common.Xlinks.XlinkBranchExpander.IExpansionRulesUpdater GetRulesUpdater()
        {
            if (mRulesUpdater != null)
                return mRulesUpdater;

            Codice.Client.Common.Xlinks.XlinkBranchExpander.IExpansionRulesUpdater rulesUpdater =
                BuildRulesUpdater();

            if (IsCacheEnabled())
                mRulesUpdater = rulesUpdater;

            return rulesUpdater;
        }

        /// <summary>
        /// Game UI workspaces get the empty updater, all others the workspace-based one.
        /// </summary>
        Codice.Client.Common.Xlinks.XlinkBranchExpander.IExpansionRulesUpdater BuildRulesUpdater()
        {
            if (IsGameUIWorkspace())
                return new Codice.CM.WorkspaceServer.BranchExpansion.EmptyExpansionRulesUpdater();

            return new Codice.CM.WorkspaceServer.BranchExpansion.WorkspaceExpansionRulesUpdater(mWkInfo);
        }

        /// <summary>
        /// Same keep-only-while-cached rule as GetRulesUpdater.
        /// </summary>
        IClientXlinkFinder GetClientXlinkFinder()
        {
            if (mXlinkFinder != null)
                return mXlinkFinder;

            IClientXlinkFinder xlinkFinder = BuildClientXlinkFinder();

            if (IsCacheEnabled())
                mXlinkFinder = xlinkFinder;

            return xlinkFinder;
        }

        /// <summary>
        /// Game UI workspaces use HeadClientXlinkFinder, all others WorkspaceClientXlinkFinder.
        /// </summary>
        IClientXlinkFinder BuildClientXlinkFinder()
        {
            if (IsGameUIWorkspace())
                return new Codice.CM.WorkspaceServer.BranchExpansion.HeadClientXlinkFinder(mWkInfo);

            return new Codice.CM.WorkspaceServer.BranchExpansion.WorkspaceClientXlinkFinder(mWkInfo);
        }

        /// <summary>
        /// Treated as not game UI when no workspace tree is cached.
        /// </summary>
        bool IsGameUIWorkspace()
        {
            Codice.CM.WorkspaceServer.Tree.WorkspaceTree workspaceTree =
                Codice.CM.WorkspaceServer.Tree.WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);
            if (workspaceTree == null)
                return false;

            return workspaceTree.IsGameUIWorkspace();
        }

        bool IsCacheEnabled()
        {
            return mSolvedBranches != null;
        }

        /// <summary>
        /// Supplies the xlink for a mount. BuildClientXlinkFinder picks which implementation is
        /// used.
        /// </summary>
        internal interface IClientXlinkFinder
        {
            Codice.Client.Commands.Xlinks.ClientXlink GetClientXlink(
                Codice.CM.Common.Mount.MountPointWithPath mount);
        }

        readonly Codice.CM.Common.WorkspaceInfo mWkInfo;
        /// <summary>
        /// Holds the root's branch id separately from mSolvedBranches and is not cleared when that
        /// cache is disabled.
        /// </summary>
        readonly Codice.CM.WorkspaceServer.BranchExpansion.WorkspaceMainBranchIdCache mMainBrIdCache;

        /// <summary>
        /// Null means caching is disabled; entries are keyed by mount id.
        /// </summary>
        System.Collections.Generic.Dictionary<Codice.CM.Common.Mount.MountPointId,
            Codice.CM.Common.BranchInfo> mSolvedBranches;

        Codice.Client.Common.Xlinks.XlinkBranchExpander.IExpansionRulesUpdater mRulesUpdater = null;
        IClientXlinkFinder mXlinkFinder = null;

        static readonly object mSyncRoot = new object();

        /// <summary>
        /// Shared solvers keyed by workspace client path, compared with the path comparer from
        /// PathHelper; guarded by mSyncRoot.
        /// </summary>
        static readonly
            System.Collections.Generic.Dictionary<string, CheckoutBranchSolver> mCoBrSolvers =
            new System.Collections.Generic.Dictionary<string, CheckoutBranchSolver>(
                Codice.Client.Common.PathHelper.GetPathComparer());
    }
}
