/*
 * Contract resolving a working branch id from a path, with calls that turn a resolved-branch cache
 * on and off.
 */
namespace Codice.Client.Commands
{
    public interface IWorkingBranchIdResolver
    {
        long GetWorkingBranchIdWithBranchExpansionByPath(string path);

        void EnableResolvedBranchCache();
        void DisableResolverdBranchCache();
    }
}
