using Codice.CM.Common;
using Codice.CM.Common.Mount;

using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable
{
    /// <summary>
    /// Solves the branch that changes under a mount go to.
    /// </summary>
    internal interface ISolveWorkingBranch
    {
        long GetWorkingBranchIdByMount(Node root, MountPointWithPath mount);
        BranchInfo GetWorkingBranchByMount(Node root, MountPointWithPath mount);
        BranchInfo GetWorkingBranchWithoutBranchExpansion(Node root, MountPointWithPath mount);
    }
}
