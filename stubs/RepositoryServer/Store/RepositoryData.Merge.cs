// STAND-IN: the merge data of one repository of the stand-in repository server
// (stubs/RepositoryServer): the merge links that checkins recorded (per changeset, what was
// merged into it) and the changesets each changeset comes from, which merges take their common
// ancestor from; the locks on its items; and its shelves (changesets numbered -1, -2, ... whose
// parent is the changeset the shelved changes were made on); its code reviews and merge requests
// and their comments.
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

        public readonly List<LockInfo> Locks = new List<LockInfo>();
        public readonly List<ChangesetInfo> Shelves = new List<ChangesetInfo>();
        public readonly List<ReviewInfo> Reviews = new List<ReviewInfo>();
        public readonly List<CodeReviewCommentInfo> ReviewComments = new List<CodeReviewCommentInfo>();

        public long NewShelveNumber()
        {
            return mNextShelveNumber--;
        }

        public void DeleteShelve(long number)
        {
            ChangesetInfo shelve = FindChangeset(number);
            if (shelve == null)
                throw new CmException("SHELVE_DOESNTEXIST", -number);

            Shelves.Remove(shelve);
            foreach (RevisionInfo rev in new List<RevisionInfo>(Revisions.Values))
            {
                if (rev.Changeset == number)
                {
                    Revisions.Remove(rev.Id);
                    RevisionData.Remove(rev.Id);
                }
            }
        }

        // Records the merges into a new changeset of the branch; a merge from the branch that
        // retains a lock ends the lock when the branch is the lock's destination.
        public void AddMergeLinks(long csetNumber, long branchId, SerializedPendingMergeLinks links)
        {
            if (links == null || links.Data == null || links.Data.Length == 0)
                return;

            List<PendingMergeLink> list;
            if (!MergeLinks.TryGetValue(csetNumber, out list))
                MergeLinks[csetNumber] = list = new List<PendingMergeLink>();
            list.AddRange(links.Data);

            foreach (PendingMergeLink link in links.Data)
            {
                ChangesetInfo src = FindChangeset(link.SourceChangesetId);
                if (link.MergeType == MergeType.Merge && src != null)
                    Locks.RemoveAll(l => l.Status == LockInfo.LockStatus.Retained &&
                        l.HolderBranchId == src.BranchId && l.DestinationBranchId == branchId);
            }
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

        long mNextShelveNumber = -1;
    }
}
