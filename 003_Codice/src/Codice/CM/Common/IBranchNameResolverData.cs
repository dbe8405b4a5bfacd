/*
 * Branch data whose name can be set, while the branch and parent branch ids are read-only.
 */
namespace Codice.CM.Common
{
    public interface IBranchNameResolverData
    {
        string BranchName { get; set; }

        long ParentBranchId { get; }
        long BranchId { get; }
    }
}
