// STAND-IN: the merge data of one repository of the stand-in repository server
// (stubs/RepositoryServer): the merge links that checkins recorded (per changeset, what was
// merged into it) and the changesets each changeset comes from, which merges take their common
// ancestor from.
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace Stubs.RepositoryServer
{
    public partial class RepositoryData
    {
        // changeset -> the merge links that its checkin carried.
        public readonly Dictionary<long, List<PendingMergeLink>> MergeLinks =
            new Dictionary<long, List<PendingMergeLink>>();

        public void AddMergeLinks(long csetNumber, SerializedPendingMergeLinks links)
        {
            if (links == null || links.Data == null || links.Data.Length == 0)
                return;

            List<PendingMergeLink> list;
            if (!MergeLinks.TryGetValue(csetNumber, out list))
                MergeLinks[csetNumber] = list = new List<PendingMergeLink>();
            list.AddRange(links.Data);
        }

        // The changeset, its parents and the sources of the merges into any of them (not
        // cherry-picks: they bring changes, not history).
        public HashSet<long> GetAncestors(long csetNumber)
        {
            HashSet<long> result = new HashSet<long>();
            Stack<long> pending = new Stack<long>();
            pending.Push(csetNumber);
            while (pending.Count > 0)
            {
                long number = pending.Pop();
                ChangesetInfo cset = FindChangeset(number);
                if (cset == null || !result.Add(number))
                    continue;

                if (number != 0)
                    pending.Push(cset.ParentId);

                List<PendingMergeLink> links;
                if (!MergeLinks.TryGetValue(number, out links))
                    continue;
                foreach (PendingMergeLink link in links)
                {
                    if (link.MergeType == MergeType.Merge)
                        pending.Push(link.SourceChangesetId);
                }
            }
            return result;
        }

        // The newest changeset that both come from; -1 if none.
        public long GetCommonAncestor(long srcCset, long dstCset)
        {
            HashSet<long> dstAncestors = GetAncestors(dstCset);
            long result = -1;
            foreach (long number in GetAncestors(srcCset))
            {
                if (dstAncestors.Contains(number) && number > result)
                    result = number;
            }
            return result;
        }
    }
}
