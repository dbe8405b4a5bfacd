/*
 * Implements IWorkingBranchIdResolver with fixed behavior: every path resolves to branch id 3, and
 * both cache switches do nothing.
 */
using Codice.Client.Commands;

namespace Codice.Client.Common
{
    public class WorkingWithoutBranchResolver : IWorkingBranchIdResolver
    {
        public long GetWorkingBranchIdWithBranchExpansionByPath(string path)
        {
            return 3;
        }

        public void EnableResolvedBranchCache()
        {
        }

        public void DisableResolverdBranchCache()
        {
        }
    }
}
