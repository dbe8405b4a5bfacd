using Codice.Client.BaseCommands.Sync;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    /// <summary>
    /// Resolver that ultimately will get the Plastic branch id for a Git merge.
    /// It can return an existing branch or a new one.
    /// </summary>
    public class GitBranchResolver
    {
        /// <summary>
        /// Turns a commit revision into a branch id: it first resolves the commit's reference name,
        /// then maps that name to a branch.
        /// </summary>
        public GitBranchResolver(
            ICommitReferenceResolver refResolver,
            GitBranchReferenceMapper branchRefMapper)
        {
            mReferenceResolver = refResolver;
            mBranchRefMapper = branchRefMapper;
        }

        internal long GetBranchId(string rev, long parentCsetId)
        {
            string reference = GetReferenceName(rev);
            // The parent changeset is passed along so the mapper can base the branch it returns on
            // that changeset.
            return mBranchRefMapper.GetBranchReference(reference, parentCsetId).Id;
        }

        internal string GetReferenceName(string rev)
        {
            return mReferenceResolver.GetReferenceName(rev);
        }

        ICommitReferenceResolver mReferenceResolver;
        private GitBranchReferenceMapper mBranchRefMapper;
    }
}
