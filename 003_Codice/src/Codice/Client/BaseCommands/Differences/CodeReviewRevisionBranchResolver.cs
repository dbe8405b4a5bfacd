/*
 * Looks up the name of the branch a revision belongs to, through a branch resolver that applies
 * permission protection, and returns an empty string when the repository, the revision or the
 * resolved branch is missing.
 */
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Differences
{
    public class CodeReviewRevisionBranchResolver
    {
        public CodeReviewRevisionBranchResolver(IBranchResolverWithPersmissionProtection brResolver)
        {
            mBranchResolver = brResolver;
        }

        public string GetBranchNameForRevision(RepositorySpec repSpec, RevisionInfo revInfo)
        {
            if (repSpec == null || revInfo == null)
                return string.Empty;

            BranchInfo brInfo = mBranchResolver.GetBranchInfoWithPermissionProtection(repSpec, revInfo.BranchId);
            return brInfo == null ? string.Empty : brInfo.Name;
        }

        IBranchResolverWithPersmissionProtection mBranchResolver;
    }
}
