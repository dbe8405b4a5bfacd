// STAND-IN: the item calls of the stand-in repository server (stubs/RepositoryServer) that a
// package export makes (one segment of one revision's data, as GetObjectsData answers it) and
// that fast-export and sync make (the merge links, the heads of a branch, the changesets to push).
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Stubs.RepositoryServer
{
    partial class ItemHandler
    {
        public DataPacket GetObjectData(
            uint orgId, RepId repId, long revId, EnumDataType dataType, ulong segment,
            Guid trId, SEID user, string clientMachine)
        {
            return GetObjectsData(orgId, repId, new long[] { revId }, new EnumDataType[] { dataType },
                new ulong[] { segment }, trId, user, clientMachine);
        }

        // The merges (not cherry-picks) recorded into changesets made since the date.
        public IList<MergeLink> GetMergeLinks(
            uint orgId, RepId repId, ulong fromUtcTicks, Guid trId, SEID user, string clientMachine)
        {
            List<MergeLink> result = new List<MergeLink>();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                foreach (KeyValuePair<long, List<PendingMergeLink>> links in rep.MergeLinks)
                {
                    if ((ulong)rep.FindChangeset(links.Key).UtcTimeStamp.Ticks < fromUtcTicks)
                        continue;
                    foreach (PendingMergeLink link in links.Value)
                    {
                        if (link.MergeType != MergeType.Merge)
                            continue;
                        MergeLink merge = new MergeLink();
                        merge.SrcCsetId = link.SourceChangesetId;
                        merge.DstCsetId = links.Key;
                        result.Add(merge);
                    }
                }
            }
            return result;
        }

        // The changesets of the branch that no other changeset of it, nor a merge, continues.
        public IList<ChangesetInfo> GetNotMergedHeadsOnBranch(
            uint orgId, RepId repId, long brId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                HashSet<long> continued = new HashSet<long>();
                foreach (ChangesetInfo cset in rep.Changesets)
                {
                    if (cset.BranchId == brId)
                        continued.Add(cset.ParentId);
                }
                foreach (List<PendingMergeLink> links in rep.MergeLinks.Values)
                {
                    foreach (PendingMergeLink link in links)
                        continued.Add(link.SourceChangesetId);
                }
                return rep.Changesets.FindAll(c => c.BranchId == brId && !continued.Contains(c.ChangesetId));
            }
        }

        // What the heads come from (parents and merges) that the bases don't, oldest first.
        public IList<ChangesetInfo> GetUnlinkedFromBaseChangesets(
            uint orgId, RepId repId, IList<long> baseCsets, IList<long> heads,
            Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                HashSet<long> linked = new HashSet<long>();
                foreach (long cset in baseCsets)
                    linked.UnionWith(rep.GetAncestors(cset));
                HashSet<long> result = new HashSet<long>();
                foreach (long cset in heads)
                    result.UnionWith(rep.GetAncestors(cset));
                result.ExceptWith(linked);
                List<ChangesetInfo> csets = rep.Changesets.FindAll(c => result.Contains(c.ChangesetId));
                csets.Sort((a, b) => a.ChangesetId.CompareTo(b.ChangesetId));
                return csets;
            }
        }

        // The whole tree: the stand-in keeps no references to trees a client already has.
        public TreeNode GetPartialChangesetTree(
            uint orgId, RepId repId, long csetId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return GetTree(mStore.GetRepository(repId), csetId, "/", TreeOptions.None);
        }
    }
}
