/*
 * Works out which branch a workspace mount is working on, from the parsed workspace selector. For
 * the workspace root it takes the checkout branch of the item rule covering "/" and caches it. For
 * an xlinked mount it walks the parent mounts from the root down, resolving each xlink's branch
 * from its parent's through the xlink expander, which may write expansion rules into the tree via
 * a VirtualWorkspaceExpansionRulesUpdater. SetRootMountWorkingBranch presets the cached root
 * branch, which then answers root lookups directly.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Selectors;
using Codice.CM.Common.Tree;
using Codice.Client.Common.Xlinks;
using Codice.Client.Common;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Interfaces;
using Codice.CM.WorkspaceServer;
using System.Collections.Generic;
using System;
using VcsTray.Vfs.Writable.Virtual;
using VcsTray.Vfs.Writable.WkTree;
using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable.BranchExpansion
{
    internal class SolveWorkingBranch : ISolveWorkingBranch
    {
        internal SolveWorkingBranch(
            PlasticSelector plasticSelector,
            ChangesTreeOperations changesTreeOperations)
        {
            mPlasticSelector = plasticSelector;
            mChangesTreeOperations = changesTreeOperations;
        }

        /// <summary>
        /// While this is non-null, root mount lookups return it without parsing the selector.
        /// </summary>
        internal void SetRootMountWorkingBranch(BranchInfo workingBranchInfo)
        {
            mRootMountWorkingBranchInfo = workingBranchInfo;
        }

        /// <summary>
        /// Resolves with branch expansion allowed and returns -1 when no branch is found.
        /// </summary>
        long ISolveWorkingBranch.GetWorkingBranchIdByMount(
            Node root,
            MountPointWithPath mount)
        {
            BranchInfo branchInfo = GetWorkingBranchByMount(
                root,
                mount,
                true);

            return branchInfo != null ? branchInfo.Id : -1;
        }

        BranchInfo ISolveWorkingBranch.GetWorkingBranchByMount(
            Node root,
            MountPointWithPath mount)
        {
            return GetWorkingBranchByMount(
                root,
                mount,
                true);
        }

        /// <summary>
        /// Same resolution as the other lookups, but passes false for branch expansion to the xlink
        /// expander.
        /// </summary>
        BranchInfo ISolveWorkingBranch.GetWorkingBranchWithoutBranchExpansion(
            Node root, MountPointWithPath mount)
        {
            return GetWorkingBranchByMount(root, mount, false);
        }

        BranchInfo GetWorkingBranchByMount(
            Node root,
            MountPointWithPath mount,
            bool bAllowBranchExpansion)
        {
            if (mount == null)
                return null;

            // The cache only short-circuits root mounts; xlinked mounts are resolved from the
            // selector on each call.
            BranchInfo result = mRootMountWorkingBranchInfo;
            if (mount.IsWorkspaceRoot && result != null)
                return result;

            // The selector text is fetched and parsed again on every call that misses the cache.
            WorkspaceSelector selector = SelectorManager.ParseSelector(mPlasticSelector.GetSelectorText());

            result = mount.IsWorkspaceRoot ?
                GetMainCheckoutBranchInfo(selector, mount) :
                GetXlinkExpansionBranchInfo(selector, mount, root, bAllowBranchExpansion);

            // A null root result is not cached, so the next root lookup tries the selector again.
            if (mount.IsWorkspaceRoot && result != null)
                mRootMountWorkingBranchInfo = result; //cache the root branch

            return result;
        }

        internal static BranchInfo GetMainCheckoutBranchInfo(
            WorkspaceSelector selector, MountPointWithPath rootMount)
        {
            // Null when no repository rule matches the mount's repository spec, or the matching
            // rule has no item rules.
            RepositorySelector repSelector = FindSelectorRule(rootMount, selector);

            if (repSelector == null || repSelector.items == null || repSelector.items.Length == 0)
                return null;

            // Only the item rule covering the repository root "/" decides the root branch.
            ItemSelector itemRule = GetSelectorRuleForCmPath(repSelector, "/");

            return GetBranchInfo(rootMount, itemRule);
        }

        BranchInfo GetXlinkExpansionBranchInfo(
            WorkspaceSelector selector, MountPointWithPath mount, Node root, bool bAllowBranchExpansion)
        {
            // parentMounts[0] is used as the root mount; its checkout branch seeds the whole
            // chain, and without it nothing resolves.
            List<MountPointWithPath> parentMounts =
                WalkTree.GetParentMountPointsFromRootToBottom(root, mount);

            BranchInfo rootBrInfo = GetMainCheckoutBranchInfo(selector, parentMounts[0]);
            if (rootBrInfo == null)
                return null;

            XlinkBranchExpander.IExpansionRulesUpdater updater =
                new VirtualWorkspaceExpansionRulesUpdater(root, mChangesTreeOperations);

            BranchInfo parentRepBrInfo = rootBrInfo;
            // Index 0 is the root, so the loop starts at 1; each xlink is resolved against its
            // parent's branch, and a null anywhere makes the whole result null.
            for (int i = 1; i < parentMounts.Count; i++)
            {
                parentRepBrInfo = GetXlinkBranchInfo(
                    parentMounts[i].MountPath,
                    WalkTree.GetClientXlink(root, parentMounts[i]),
                    rootBrInfo,
                    parentRepBrInfo,
                    bAllowBranchExpansion,
                    updater);

                if (parentRepBrInfo == null)
                    return null;
            }

            // The mount itself is resolved last, against the deepest parent's branch.
            BranchInfo result = GetXlinkBranchInfo(
                mount.MountPath,
                WalkTree.GetClientXlink(root, mount),
                rootBrInfo,
                parentRepBrInfo,
                bAllowBranchExpansion,
                updater);

            return result;
        }

        static BranchInfo GetXlinkBranchInfo(
            string xlinkCmPath,
            ClientXlink xlink,
            BranchInfo rootBrInfo,
            BranchInfo parentRepBrInfo,
            bool bAllowBranchExpansion,
            XlinkBranchExpander.IExpansionRulesUpdater rulesUpdater)
        {
            return ClientXlinkBranchExpander.GetXlinkExpansionBranchInfo(
                xlinkCmPath,
                xlink,
                rootBrInfo,
                parentRepBrInfo,
                bAllowBranchExpansion,
                rulesUpdater);
        }

        /// <summary>
        /// Needs a checkout rule with a non-empty name; the branch is then looked up by that name
        /// in the mount's repository on its server.
        /// </summary>
        static BranchInfo GetBranchInfo(MountPointWithPath mountPointWithPath, ItemSelector itemRule)
        {
            if (itemRule == null ||
                itemRule.checkout == null ||
                string.IsNullOrEmpty(itemRule.checkout.name))
            {
                return null;
            }

            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(mountPointWithPath.RepSpec);
            IBranchHandler branchHandler = CmConnection.Get().GetBranchHandler(repInfo.Server);

            return branchHandler.GetBranchInfoByName(
                repInfo.Id,
                itemRule.checkout.name);
        }

        static RepositorySelector FindSelectorRule(
            MountPointWithPath mountPointWithPath, WorkspaceSelector selector)
        {
            // The first rule whose name resolves to the mount's repository spec wins; later
            // matches are ignored.
            foreach (RepositorySelector item in selector.Selectors)
            {
                RepositorySpec selectorRepSpec =
                    SelectorHandler.Get().GetSelectorRepSpec(item.name);
                if (mountPointWithPath.RepSpec.Equals(selectorRepSpec))
                    return item;
            }

            return null;
        }

        /// <summary>
        /// A single item rule is returned without checking its path; with several, the path is
        /// first made relative to the rule's mount, if any, and the first rule containing it wins.
        /// </summary>
        static ItemSelector GetSelectorRuleForCmPath(
            RepositorySelector repSelector, string cmPath)
        {
            if (repSelector.items.Length == 0)
                return null;

            if (repSelector.items.Length == 1)
                return repSelector.items[0];

            if (repSelector.mount != null && !string.IsNullOrEmpty(repSelector.mount))
            {
                cmPath = WorkspacePath.ExtractRepositoryMountPath(
                    repSelector.mount, cmPath);
            }

            foreach (ItemSelector item in repSelector.items)
            {
                if (WorkspacePath.InCmPath(cmPath, item.path))
                    return item;
            }

            return null;
        }


        /// <summary>
        /// volatile so a root branch stored by one thread is read fresh by others; stores are not
        /// locked, so concurrent misses may each resolve and store it.
        /// </summary>
        volatile BranchInfo mRootMountWorkingBranchInfo;

        readonly PlasticSelector mPlasticSelector;
        readonly ChangesTreeOperations mChangesTreeOperations;
    }
}
