/*
 * Tells the conflict checkers whether head holds a different revision from the given one.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial.ConflictCheckers
{
    internal static class RevisionChecker
    {
        internal static bool IsChanged(RevisionInfo headRev, RevisionInfo rev)
        {
            // A null rev or a directory revision returns false before headRev is read.
            if (rev == null
                || rev.Type == EnumRevisionType.enDirectory)
                return false;

            return !(headRev.Id == rev.Id);
        }
    }
}
