/*
 * Immutable outcome of a pull, where ChangesetId -1 means no changes, so Empty and
 * BuildWithoutChanges both report HasChanges false. IsEmpty looks only at the loaded changeset
 * string. default(PullResult) has ChangesetId 0, which HasChanges counts as a change, so use Empty
 * rather than default.
 */
namespace Codice.CM.Common.Workspaces
{
    public readonly struct PullResult
    {
        public readonly string VcsLoadedChangeset;
        public readonly long ChangesetId;

        public bool IsEmpty { get { return VcsLoadedChangeset == null; } }
        public bool HasChanges { get { return ChangesetId != NO_CHANGESET; } }

        public static readonly PullResult Empty = new PullResult(null, NO_CHANGESET);

        public static PullResult BuildWithoutChanges(string vcsLoadedChangeset)
        {
            return new PullResult(vcsLoadedChangeset, NO_CHANGESET);
        }

        public static PullResult BuildWithChanges(
            string vcsLoadedChangeset,
            long changesetId)
        {
            return new PullResult(vcsLoadedChangeset, changesetId);
        }

        PullResult(
            string vcsLoadedChangeset,
            long changesetId)
        {
            VcsLoadedChangeset = vcsLoadedChangeset;
            ChangesetId = changesetId;
        }

        const long NO_CHANGESET = -1;
    }
}
