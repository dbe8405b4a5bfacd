/*
 * Extends a branch history entry with the merge's destination changeset, its base changeset and a
 * merge type string, all set once in the internal constructor. BranchHistory sorts these entries
 * by the destination's UTC timestamp and then by changeset id, and entries without a destination
 * go last.
 */
namespace Codice.Client.BaseCommands
{
    public class MergeHistoryEntry : BranchHistoryEntry
    {
        public CM.Common.ChangesetInfo Destination
        {
            get { return mDestinationChangeset; }
        }

        public CM.Common.ChangesetInfo BaseChangeset
        {
            get { return mBaseChangeset; }
        }
        public string MergeType
        {
            get { return mMergeType; }
        }

        CM.Common.ChangesetInfo mDestinationChangeset;
        CM.Common.ChangesetInfo mBaseChangeset;
        string mMergeType;

        internal MergeHistoryEntry(
            CM.Common.ChangesetInfo sourceChangeset,
            CM.Common.ChangesetInfo destinationChangeset,
            CM.Common.ChangesetInfo baseChangeset,
            string mergeType,
            BranchHistoryEntryType type)
            : base(sourceChangeset, type)
        {
            mDestinationChangeset = destinationChangeset;
            mBaseChangeset = baseChangeset;
            mMergeType = mergeType;
        }
    }
}
