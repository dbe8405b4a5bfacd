/*
 * Given a repository and a changed node, returns the branch that the unlock uses.
 */
using Codice.Client.Commands.Tree;
using Codice.CM.Common;

namespace VcsTray.Vfs.Writable
{
    internal interface ISolveBranchNameForUnlock
    {
        BranchInfo GetBranchName(RepositorySpec repSpec, TreeChangedNode node);
    }
}
