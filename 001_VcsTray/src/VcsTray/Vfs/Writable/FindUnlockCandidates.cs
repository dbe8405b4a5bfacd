/*
 * Collects the checked-out files under a changed directory node that are candidates for unlocking,
 * grouped by mount, so the starting directory and each xlinked directory beneath it form separate
 * groups. FindUnderDir seeds a queue of mounts. FindMountCandidates walks each mount breadth-first
 * and adds newly found xlinks back to that shared queue instead of descending into them. Each
 * group with at least one item carries its repository, the branch resolved through
 * ISolveBranchNameForUnlock, and item ids paired with CM paths relative to the mount.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Client.Commands.Tree;

namespace VcsTray.Vfs.Writable
{
    /// <summary>
    /// The result for one mount: the repository, the resolved branch, and the qualifying files
    /// found directly in it, not in nested xlinks.
    /// </summary>
    public class MountUnlockCandidates
    {
        internal readonly RepositorySpec RepSpec;
        internal readonly BranchInfo Branch;
        internal readonly System.Collections.Generic.List<LockRepItem> Items;

        internal MountUnlockCandidates(
            RepositorySpec repSpec,
            BranchInfo branch,
            System.Collections.Generic.List<LockRepItem> items)
        {
            RepSpec = repSpec;
            Branch = branch;
            Items = items;
        }
    }

    internal static class FindUnlockCandidates
    {
        internal static System.Collections.Generic.List<MountUnlockCandidates>
            FindUnderDir(
                RepositorySpec repSpec,
                TreeChangedNode chgDirNode,
                ISolveBranchNameForUnlock solveBranchName)
        {
            // Returns null rather than an empty list when there is no node or it has no children;
            // an empty list is returned when nodes exist but none qualify.
            if (chgDirNode == null || !chgDirNode.HasChildren)
                return null;

            // The starting directory's path relative to its own mount root, which becomes the
            // prefix of every item path in the first group.
            string relativeSubTreeCmPath = GetMountRelativeCmPath.FromChgNode(
                chgDirNode);

            System.Collections.Generic.Queue<SubTreeInfo> pendingMounts =
                new System.Collections.Generic.Queue<SubTreeInfo>();

            pendingMounts.Enqueue(new SubTreeInfo(
                repSpec,
                relativeSubTreeCmPath,
                chgDirNode));

            var mountCandidates = new System.Collections.Generic.List<MountUnlockCandidates>();

            while (pendingMounts.Count > 0)
            {
                MountUnlockCandidates mountCandidate =
                    FindMountCandidates(
                        pendingMounts.Dequeue(),
                        pendingMounts,
                        solveBranchName);

                if (mountCandidate == null)
                    continue;

                mountCandidates.Add(mountCandidate);
            }

            return mountCandidates;
        }

        /// <summary>
        /// Visits every node reachable from the mount's root without crossing into xlinks, which
        /// are queued as mounts of their own.
        /// </summary>
        static MountUnlockCandidates FindMountCandidates(
            SubTreeInfo subTreeInfo,
            System.Collections.Generic.Queue<SubTreeInfo> pendingMounts,
            ISolveBranchNameForUnlock solveBranchName)
        {
            TreeChangedNode subTree = subTreeInfo.SubTree;

            System.Collections.Generic.Queue<TreeChangedNode> pendingNodes =
                new System.Collections.Generic.Queue<TreeChangedNode>();

            pendingNodes.Enqueue(subTree);

            System.Collections.Generic.List<LockRepItem> items = new System.Collections.Generic.List<LockRepItem>();

            while (pendingNodes.Count > 0)
            {
                TreeChangedNode chgNode = pendingNodes.Dequeue();

                for (int i = 0; i < chgNode.ChildrenCount; i++)
                {
                    TreeChangedNode chdNode = chgNode.GetChildAt(i);

                    if (chdNode.Xlinked)
                    {
                        if (!chdNode.HasChildren)
                            continue;

                        // A nested xlink starts a new group with an empty prefix, so its item
                        // paths begin with '/'; xlinks without children are skipped.
                        pendingMounts.Enqueue(new SubTreeInfo(
                            chdNode.ClientXLink.RepSpec,
                            "",
                            chdNode));
                        continue;
                    }

                    if (chdNode.IsDirectory())
                    {
                        if (chdNode.HasChildren)
                            pendingNodes.Enqueue(chdNode);

                        continue;
                    }

                    // Only checked-out files that were not added become items; directories are
                    // never items themselves.
                    if (!chdNode.CheckedOut)
                        continue;

                    if (chdNode.Added)
                        continue;

                    items.Add(new LockRepItem(
                        chdNode.RevInfo.ItemId,
                        GetRelativeCmPath(chdNode, subTreeInfo.RelativeSubTreeCmPath, subTree)));
                }
            }

            // A mount with no qualifying files yields null, which FindUnderDir drops, and the
            // branch lookup is skipped for it.
            if (items.Count == 0)
                return null;

            BranchInfo branchInfo = solveBranchName.GetBranchName(
                subTreeInfo.RepSpec, subTree);

            return new MountUnlockCandidates(
                subTreeInfo.RepSpec,
                branchInfo,
                items);
        }

        /// <summary>
        /// Prefixes parent names up to, but not including, the mount's subtree node, which must be
        /// an ancestor, then prepends the subtree's relative path; for example, file c whose parent
        /// b sits directly under a subtree with prefix /a gives /a/b/c.
        /// </summary>
        static string GetRelativeCmPath(
            TreeChangedNode chgNode,
            string relativeSubTreeCmPath,
            TreeChangedNode subTree)
        {
            string ret = chgNode.Name;

            for (TreeChangedNode parent = chgNode.Parent;
                parent != subTree;
                parent = parent.Parent)
            {
                ret = parent.Name + "/" + ret;
            }

            return relativeSubTreeCmPath + "/" + ret;
        }

        /// <summary>
        /// A queue entry describing one mount to scan: its repository, the CM path prefix for its
        /// items, and its root node.
        /// </summary>
        struct SubTreeInfo
        {
            internal readonly RepositorySpec RepSpec;
            internal readonly string RelativeSubTreeCmPath;
            internal readonly TreeChangedNode SubTree;

            internal SubTreeInfo(
                RepositorySpec repSpec,
                string relativeCmPath,
                TreeChangedNode subTree)
            {
                RepSpec = repSpec;
                RelativeSubTreeCmPath = relativeCmPath;
                SubTree = subTree;
            }
        }
    }
}
