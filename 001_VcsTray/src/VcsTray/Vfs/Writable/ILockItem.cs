/*
 * Locks one item of a mount in a workspace, given its revision, cm path and checkout branch.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace VcsTray.Vfs.Writable
{
    internal interface ILockItem
    {
        void Lock(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            RevisionInfo revInfo,
            string cmPath,
            BranchInfo coBranch);
    }
}
