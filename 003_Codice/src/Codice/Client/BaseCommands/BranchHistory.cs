/*
 * Collects the history of one branch: an optional creation point, a list of merge entries, and
 * labels grouped by changeset GUID. The internal Add methods fill it while it is being built and
 * ignore null entries. SortByDate then orders the merge entries by the destination changeset's
 * time, so callers read them in chronological order through the public properties.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands
{
    public class BranchHistory
    {
        public CM.Common.BranchInfo Branch
        {
            get { return mBranch; }
        }

        public BranchHistoryEntry CreationPoint
        {
            get { return mCreationPoint; }
        }

        public List<MergeHistoryEntry> Entries
        {
            get { return mEntries; }
        }

        public Dictionary<Guid, List<CM.Common.MarkerInfo>> ChangesetLabels
        {
            get
            {
                return mChangesetLabels;
            }
        }

        CM.Common.BranchInfo mBranch;
        BranchHistoryEntry mCreationPoint;
        List<MergeHistoryEntry> mEntries = new List<MergeHistoryEntry>();
        Dictionary<Guid, List<CM.Common.MarkerInfo>>
            mChangesetLabels = new Dictionary<Guid, List<CM.Common.MarkerInfo>>();

        internal BranchHistory(CM.Common.BranchInfo branchInfo)
        {
            mBranch = branchInfo;
        }

        /// <summary>
        /// A null argument is ignored, so an earlier creation point is kept, while a later non-null
        /// one replaces it.
        /// </summary>
        internal void AddCreationPoint(BranchHistoryEntry creationPoint)
        {
            if (creationPoint == null)
                return;

            mCreationPoint = creationPoint;
        }

        internal void AddHistoryEntry(MergeHistoryEntry entry)
        {
            if (entry == null)
                return;

            mEntries.Add(entry);
        }

        /// <summary>
        /// Labels are grouped by changeset GUID. The list is created on a changeset's first label,
        /// and adding the same label twice stores it twice.
        /// </summary>
        internal void AddLabelToChangeset(
            CM.Common.ChangesetInfo cset,
            CM.Common.MarkerInfo labelInfo)
        {
            if (!mChangesetLabels.ContainsKey(cset.GUID))
                mChangesetLabels[cset.GUID] = new List<CM.Common.MarkerInfo>();

            List<CM.Common.MarkerInfo> labelList = mChangesetLabels[cset.GUID];
            labelList.Add(labelInfo);
        }

        internal void SortByDate()
        {
            mEntries.Sort(new MergeHistoryEntryComparer());
        }

        class MergeHistoryEntryComparer: IComparer<MergeHistoryEntry>
        {
            /// <summary>
            /// Entries that are null or have no destination sort after the others. The rest sort by
            /// destination UTC time, then by changeset id, so two merges stamped at the same
            /// instant with ids 12 and 15 come out with 12 first.
            /// </summary>
            public int Compare(MergeHistoryEntry x, MergeHistoryEntry y)
            {
                if (x == y)
                    return 0;

                if (x == null || x.Destination == null)
                    return 1;

                if (y == null || y.Destination == null)
                    return -1;

                int compResult = DateTime.Compare(x.Destination.UtcTimeStamp,
                                                  y.Destination.UtcTimeStamp);

                if (compResult != 0)
                    return compResult;

                return x.Destination.ChangesetId.CompareTo(y.Destination.ChangesetId);
            }
        }
    }
}
