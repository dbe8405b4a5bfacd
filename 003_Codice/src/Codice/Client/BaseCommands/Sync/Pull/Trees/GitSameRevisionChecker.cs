/*
 * Decides whether a git revision and a Plastic revision match. It translates the Plastic revision
 * id to its foreign revision and compares the two strings with ordinal equality.
 */
using Codice.LogWrapper;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public class GitSameRevisionChecker
    {
        readonly IRevisionTranslator mRevTranslator;

        public GitSameRevisionChecker(IRevisionTranslator revTranslator)
        {
            mRevTranslator = revTranslator;
        }

        public bool IsSameRevision(
            string gitRevision,
            Codice.CM.Common.RevisionInfo plasticRevision)
        {
            // A null or empty git revision, or a missing Plastic revision, never matches; unknown
            // revisions count as different rather than failing.
            if (ForeignRevision.IsNullOrEmpty(gitRevision))
                return false;

            if (plasticRevision == null)
                return false;

            return gitRevision == mRevTranslator.GetForeignRevision(plasticRevision.Id);
        }

        internal bool IsSameRevision(
            TreeForeignNode gitNode,
            Codice.CM.Common.Tree.TreeNode plasticNode)
        {
            if (gitNode == null || plasticNode == null)
                return false;

            return IsSameRevision(gitNode.Revision, plasticNode.RevInfo);
        }
    }
}
