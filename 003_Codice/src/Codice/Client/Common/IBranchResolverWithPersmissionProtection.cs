using Codice.CM.Common;

namespace Codice.Client.Common
{
    public interface IBranchResolverWithPersmissionProtection
    {
        BranchInfo GetBranchInfoWithPermissionProtection(RepositorySpec repSpec, long brId);
    }
}
