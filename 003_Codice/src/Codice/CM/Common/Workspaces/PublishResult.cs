/*
 * Immutable outcome of a publish, built only through the two factories or Empty. HasConflict needs
 * a non-empty conflict branch, while IsEmpty needs both fields null. For example,
 * BuildWithoutConflict(null) is empty, whereas BuildWithConflict with an empty-string branch is
 * neither empty nor conflicting. default(PublishResult) equals Empty.
 */
namespace Codice.CM.Common.Workspaces
{
    public readonly struct PublishResult
    {
        public readonly string NewChangeset;
        public readonly string NewConflictBranch;

        public bool HasConflict { get { return !string.IsNullOrEmpty(NewConflictBranch); } }
        public bool IsEmpty { get { return NewConflictBranch == null && NewChangeset == null; } }

        public static readonly PublishResult Empty = new PublishResult(null, null);

        public static PublishResult BuildWithoutConflict(string newChangeset)
        {
            return new PublishResult(newChangeset, null);
        }

        public static PublishResult BuildWithConflict(
            string newChangeset,
            string newConflictBranch)
        {
            return new PublishResult(newChangeset, newConflictBranch);
        }

        PublishResult(
            string newChangeset,
            string newConflictBranch)
        {
            NewChangeset = newChangeset;
            NewConflictBranch = newConflictBranch;
        }
    }
}
