/*
 * Keeps per-repository overrides of branch visibility in two maps keyed by branch Guid, loading
 * them from the serializer at construction and saving both after each change. In the hidden map,
 * the value says whether the branch's descendants are hidden too. The visible map lists branches
 * that are shown even though a hidden ancestor would otherwise hide them.
 * CalculateAllHiddenBranches combines the two maps, and GetManagerForRepository caches one manager
 * per repository name in a static dictionary.
 */
using System;
using System.Collections.Generic;

using static Codice.Client.BaseCommands.BranchExplorer.ExplorerData.BrExTreeBuilder.BrExFilter;

namespace Codice.Client.BaseCommands.BranchExplorer.Layout
{
    public class HiddenBranchManager
    {
        public HiddenBranchManager(
            string repositoryName,
            IHiddenBranchSerializer serializer)
        {
            if (repositoryName == null)
                throw new ArgumentNullException("repositoryName");

            if (serializer == null)
                throw new ArgumentNullException("IHiddenBranchSerializer");

            mRepositoryName = repositoryName;
            mHiddenBranchSerializer = serializer;

            // The out parameters replace the empty dictionaries from the field initializers.
            serializer.Deserialize(out mHiddenBranches, out mVisibleBranches);
        }

        public GuidSet CalculateAllHiddenBranches(
            List<BrExBranch> branches, Indexed<BrExBranch> indexedBranches)
        {
            GuidSet result = new GuidSet();

            // Only hidden entries whose value is true pass their hiding on to descendants.
            GuidSet hiddenWithChildren = GetHiddenWithChildren(mHiddenBranches);

            foreach (BrExBranch branch in branches)
            {
                // An explicit visible entry wins over everything, including the branch's own
                // hidden entry.
                if (mVisibleBranches.ContainsKey(branch.Guid))
                {
                    continue;
                }

                if (mHiddenBranches.ContainsKey(branch.Guid))
                {
                    result.Add(branch.Guid);
                    continue;
                }

                if (IsChildOfAny(branch, hiddenWithChildren, indexedBranches))
                {
                    result.Add(branch.Guid);
                    continue;
                }
            }

            return result;
        }

        public void ClearHiddenBranches()
        {
            mHiddenBranches.Clear();
            mVisibleBranches.Clear();

            mHiddenBranchSerializer.Serialize(mHiddenBranches, mVisibleBranches);
        }

        bool IsChildOfAny(
            BrExBranch branch,
            GuidSet hiddenWithChildren,
            Indexed<BrExBranch> indexedBranches)
        {
            if (branch == null)
                return false;

            if (hiddenWithChildren.Contains(branch.Guid))
                return true;

            // The walk starts at the branch itself through the index, then follows ParentId until
            // a lookup returns null or a parent id is Guid.Empty. For example, with C under B
            // under A, and A hidden with children, checking C visits C, then B, then A, and
            // returns true.
            for (
                BrExBranch parent = indexedBranches.Get(branch.Guid);
                parent != null;
                parent = indexedBranches.Get(parent.ParentId))
            {
                if (hiddenWithChildren.Contains(parent.Guid))
                    return true;

                if (parent.ParentId == Guid.Empty)
                    return false;
            }

            return false;
        }

        GuidSet GetHiddenWithChildren(Dictionary<Guid, bool> hiddenBranches)
        {
            GuidSet toret = new GuidSet();
            foreach (Guid guid in hiddenBranches.Keys)
            {
                if (hiddenBranches[guid])
                {
                    toret.Add(guid);
                }
            }

            return toret;
        }

        public bool ToggleBranchVisibility(
            Guid branchId,
            bool hidden,
            bool hideChildren)
        {
            // The hidden argument is the current state, so the return value is true when the
            // branch becomes hidden.
            bool newValue = !hidden;

            if (newValue)
            {
                // Hiding a branch that had a visible override only removes the override, so it
                // falls back to being hidden by its ancestor. Otherwise, a hidden entry records
                // hideChildren.
                if (mVisibleBranches.ContainsKey(branchId))
                {
                    mVisibleBranches.Remove(branchId);
                }
                else
                {
                    mHiddenBranches[branchId] = hideChildren;
                }
            }
            else
            {
                // Showing a branch removes its hidden entry if there is one. Otherwise, a visible
                // override is added, whose bool value CalculateAllHiddenBranches does not read.
                if (mHiddenBranches.ContainsKey(branchId))
                {
                    mHiddenBranches.Remove(branchId);
                }
                else
                {
                    mVisibleBranches[branchId] = hideChildren;
                }
            }

            // Both maps are written on every toggle, including a no-op toggle.
            mHiddenBranchSerializer.Serialize(mHiddenBranches, mVisibleBranches);

            return newValue;
        }

        public static HiddenBranchManager GetManagerForRepository(string repName)
        {
            if (mManagers == null)
                mManagers = new Dictionary<string, HiddenBranchManager>();

            HiddenBranchManager manager;

            // Dictionary lookups throw ArgumentNullException for a null repName.
            if (mManagers.TryGetValue(repName, out manager))
                return manager;

            manager = new HiddenBranchManager(
                repName, new HiddenBranchSerializer(repName));

            mManagers.Add(repName, manager);
            return manager;
        }

        static Dictionary<string, HiddenBranchManager> mManagers;

        string mRepositoryName;

        Dictionary<Guid, bool> mHiddenBranches = new Dictionary<Guid, bool>();
        Dictionary<Guid, bool> mVisibleBranches = new Dictionary<Guid, bool>();

        IHiddenBranchSerializer mHiddenBranchSerializer;
    }
}
