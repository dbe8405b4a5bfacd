/*
 * Records how a branch history event started: the source changeset and the kind of operation. The
 * fields are protected so that MergeHistoryEntry can extend the class with destination and base
 * changesets.
 */
namespace Codice.Client.BaseCommands
{
    public class BranchHistoryEntry
    {
        public CM.Common.ChangesetInfo Source
        {
            get { return mSourceChangeset; }
        }
        public BranchHistoryEntryType OperationType
        {
            get { return mType; }
        }

        protected CM.Common.ChangesetInfo mSourceChangeset;
        protected BranchHistoryEntryType mType;

        internal BranchHistoryEntry(
            CM.Common.ChangesetInfo sourceChangeset,
            BranchHistoryEntryType type)
        {
            mSourceChangeset = sourceChangeset;
            mType = type;
        }
    }
}
