// STAND-IN: the differences and annotations of the stand-in repository server
// (stubs/RepositoryServer) that diff, patch, log and annotate ask for: the items added, deleted,
// moved and changed between the trees of two changesets (or a workspace's pending changes, which
// update and switch rebase onto the changeset they go to), the changeset a branch starts from,
// the revision graph of a file, the children of a directory revision, names and guids of objects.
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Stubs.RepositoryServer
{
    partial class ItemHandler
    {
        public DiffResult Diff(
            uint orgId, RepId repId, long srcCsetId, long dstCsetId, DiffModifiers flags,
            Guid trId, SEID user, string clientMachine)
        {
            return SubtreeDiff(orgId, repId, srcCsetId, dstCsetId, "/", flags, trId, user, clientMachine);
        }

        public DiffResult SubtreeDiff(
            uint orgId, RepId repId, long srcCsetId, long dstCsetId, string cmPath,
            DiffModifiers flags, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                Dictionary<long, Entry> src = Entries(rep, srcCsetId);
                Dictionary<long, Entry> dst = Entries(rep, dstCsetId);
                string under = cmPath == "/" ? "/" : cmPath.TrimEnd('/') + "/";
                bool bDirs = (flags & DiffModifiers.IncludeChangedDirectories) != 0;

                DiffResult result = new DiffResult();
                result.Diffs = new List<Difference>();
                foreach (Entry d in dst.Values)
                {
                    Entry s;
                    if (!src.TryGetValue(d.ItemId, out s))
                    {
                        if (Under(d.Path, under))
                            result.Diffs.Add(new DiffChanged(d.Node.RevInfo, d.Node.ItemFSProtection,
                                d.Path, d.ParentItemId, Difference.DiffNodeStatus.Added));
                        continue;
                    }

                    if (!Under(d.Path, under) && !Under(s.Path, under))
                        continue;

                    if (s.Path != d.Path)
                        result.Diffs.Add(new DiffMoved(s.Node.RevInfo, d.Node.RevInfo,
                            d.Node.ItemFSProtection, s.Path, s.ParentItemId, d.Path, d.ParentItemId));

                    if (s.Node.RevInfo.Id != d.Node.RevInfo.Id &&
                        (bDirs || d.Node.RevInfo.Type != EnumRevisionType.enDirectory))
                        result.Diffs.Add(new DiffChanged(d.Node.RevInfo, d.Node.ItemFSProtection,
                            d.Path, d.ParentItemId, Difference.DiffNodeStatus.Changed,
                            s.Node.RevInfo, s.Node.ItemFSProtection));
                }

                foreach (Entry s in src.Values)
                {
                    if (!dst.ContainsKey(s.ItemId) && Under(s.Path, under))
                        result.Diffs.Add(new DiffChanged(s.Node.RevInfo, s.Node.ItemFSProtection,
                            s.Path, s.ParentItemId, Difference.DiffNodeStatus.Deleted));
                }
                return result;
            }
        }

        // The pending changes of a workspace on the destination changeset (dstChangedTree), as
        // differences on the source changeset's tree: what update and switch rebase them with.
        public DiffResult DiffWithChanges(
            uint orgId, RepId repId, long srcCsetId, long dstCsetId, ChangedNode srcChangedTree,
            ChangedNode dstChangedTree, DiffModifiers flags, MergeCloakedInfo cloakedInfo,
            Guid trId, SEID user, string clientMachine)
        {
            if (dstChangedTree == null)
                return Diff(orgId, repId, srcCsetId, dstCsetId, flags, trId, user, clientMachine);

            lock (mStore)
            {
                DiffResult result = new DiffResult();
                result.Diffs = new List<Difference>();
                AddChanges(dstChangedTree, "", Entries(mStore.GetRepository(repId), srcCsetId), result.Diffs);
                return result;
            }
        }

        static void AddChanges(ChangedNode dir, string dirPath, Dictionary<long, Entry> src, List<Difference> diffs)
        {
            if (!dir.HasChildren)
                return;

            foreach (ChangedNode node in dir.Children)
            {
                string path = dirPath + "/" + node.Name;
                Entry s;
                bool bInSrc = src.TryGetValue(node.RevInfo.ItemId, out s);
                if (node.Added || (node.Copied && !bInSrc))
                    diffs.Add(new DiffChanged(node.RevInfo, node.ItemFSProtection, path,
                        dir.RevInfo.ItemId, Difference.DiffNodeStatus.Added));
                else if (node.Deleted && bInSrc)
                    diffs.Add(new DiffChanged(s.Node.RevInfo, s.Node.ItemFSProtection, s.Path,
                        s.ParentItemId, Difference.DiffNodeStatus.Deleted));
                else if (node.MovedDst && bInSrc)
                    diffs.Add(new DiffMoved(s.Node.RevInfo, node.RevInfo, node.ItemFSProtection,
                        s.Path, s.ParentItemId, path, dir.RevInfo.ItemId));

                if (bInSrc && !node.Deleted && !node.MovedSrc &&
                    (node.CheckedOut || (node.Copied && node.RevInfo.Id != s.Node.RevInfo.Id)))
                    diffs.Add(new DiffChanged(node.RevInfo, node.ItemFSProtection, path, dir.RevInfo.ItemId,
                        Difference.DiffNodeStatus.Changed, s.Node.RevInfo, s.Node.ItemFSProtection));
                AddChanges(node, path, src, diffs);
            }
        }

        // The destination's entries with the files checked out in the workspace (wkChanges) as
        // their nodes: a file changed there and on the source is a file conflict.
        static Dictionary<long, Entry> WithCheckouts(Dictionary<long, Entry> dst, ChangedNode wkChanges)
        {
            if (wkChanges == null || !wkChanges.HasChildren)
                return dst;

            foreach (ChangedNode node in wkChanges.Children)
            {
                Entry d;
                if (node.CheckedOut && !node.IsDirectory() && dst.TryGetValue(node.RevInfo.ItemId, out d))
                    d.Node = node;
                WithCheckouts(dst, node);
            }
            return dst;
        }

        public ChangesetInfo GetParentChangesetForBranch(
            uint orgId, RepId repId, long brId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                BranchInfo branch = rep.FindBranch(brId);
                return branch == null ? null : rep.GetBaseChangeset(branch);
            }
        }

        public ChangesetInfo GetFirstChangesetOnBranch(
            uint orgId, RepId repId, long brId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return FirstChangeset(mStore.GetRepository(repId), brId);
        }

        // The revision and its ancestors, each with its previous revision.
        public AnnotateNode GetAnnotate(uint orgId, RevisionInfo revInfo, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(revInfo.RepId);
                AnnotateNode result = null;
                AnnotateNode last = null;
                RevisionInfo rev;
                for (long id = revInfo.Id; rep.Revisions.TryGetValue(id, out rev); id = rev.ParentId)
                {
                    AnnotateNode node = new AnnotateNode();
                    node.RevInfo = rev;
                    node.Ancestors = new List<AnnotateNode>();
                    if (last == null)
                        result = node;
                    else
                        last.Ancestors.Add(node);
                    last = node;
                }
                return result;
            }
        }

        public ChildItem[] GetRevisionChildren(
            uint orgId, RepId repId, long directoryRevisionId, Guid trId, SEID user, string clientMachine)
        {
            TreeNode dir = GetChangesetTreeForRevision(
                orgId, repId, directoryRevisionId, TreeOptions.None, trId, user, clientMachine);
            List<ChildItem> result = new List<ChildItem>();
            if (dir == null || !dir.HasChildren)
                return result.ToArray();

            foreach (TreeNode child in dir.Children)
            {
                ChildItem item = new ChildItem(child.Name, directoryRevisionId,
                    child.RevInfo.Id, child.RevInfo.ItemId, child.ItemFSProtection);
                item.IsDirectory = child.RevInfo.Type == EnumRevisionType.enDirectory;
                result.Add(item);
            }
            return result.ToArray();
        }

        // The repository paths of the items in the newest changeset holding them (the client
        // turns them into workspace paths), null for items in none.
        public string[] GetLastItemNames(
            uint orgId, RepId repId, long[] itemIds, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                List<ChangesetInfo> csets = new List<ChangesetInfo>(rep.Changesets);
                csets.Sort((a, b) => b.ChangesetId.CompareTo(a.ChangesetId));
                string[] result = new string[itemIds.Length];
                for (int i = 0; i < itemIds.Length; i++)
                {
                    TreeNode node, parent;
                    foreach (ChangesetInfo cset in csets)
                    {
                        result[i] = TreePaths.FindItem(rep.GetTree(cset.ChangesetId), itemIds[i], out node, out parent);
                        if (result[i] != null)
                            break;
                    }
                }
                return result;
            }
        }

        public Guid[] GetObjectGuids(
            uint orgId, RepId repId, long[] objIds, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                Guid[] result = new Guid[objIds.Length];
                for (int i = 0; i < objIds.Length; i++)
                {
                    RepObjectInfo obj = rep.FindObject(objIds[i]);
                    result[i] = obj == null ? Guid.Empty : obj.GUID;
                }
                return result;
            }
        }

        static ChangesetInfo FirstChangeset(RepositoryData rep, long brId)
        {
            ChangesetInfo result = null;
            foreach (ChangesetInfo cset in rep.Changesets)
            {
                if (cset.BranchId == brId && (result == null || cset.ChangesetId < result.ChangesetId))
                    result = cset;
            }
            return result;
        }

        static bool Under(string path, string under)
        {
            return under == "/" || path.StartsWith(under, StringComparison.Ordinal) ||
                path + "/" == under;
        }

        // item id -> where it is in the tree of the changeset (the root left out).
        static Dictionary<long, Entry> Entries(RepositoryData rep, long csetNumber)
        {
            TreeNode tree = rep.GetTree(csetNumber);
            if (tree == null)
                throw new CmException("CHANGESET_NOT_FOUND", csetNumber.ToString());

            Dictionary<long, Entry> result = new Dictionary<long, Entry>();
            AddEntries(tree, "", result);
            return result;
        }

        static void AddEntries(TreeNode dir, string dirPath, Dictionary<long, Entry> result)
        {
            if (!dir.HasChildren)
                return;

            foreach (TreeNode child in dir.Children)
            {
                Entry entry = new Entry();
                entry.ItemId = child.RevInfo.ItemId;
                entry.Path = dirPath + "/" + child.Name;
                entry.Node = child;
                entry.ParentItemId = dir.RevInfo.ItemId;
                result[entry.ItemId] = entry;
                AddEntries(child, entry.Path, result);
            }
        }

        class Entry
        {
            internal long ItemId;
            internal string Path;
            internal TreeNode Node;
            internal long ParentItemId;
        }
    }
}
