using System;
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public interface IBranchResolver
    {
        BranchInfo GetBranchInfo(RepositorySpec repSpec, long brId);
        BranchInfo GetBranchInfo(RepositorySpec repSpec, Guid brGuid);
        void SetBranchInfo(RepositorySpec repSpec, BranchInfo brInfo);
    }
}
