/*
 * Finds the working branch for the mount point that holds a changed node, for unlock operations.
 * The mount point comes from walking the tree from the root along the node's CM path. A path with
 * no mount point or a CmSecurityException yields null, and any other exception reaches the caller.
 */
using VcsTray.Vfs.Writable.Tree;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

using Codice.CM.Common.Mount;
using Codice.Client.Commands.Tree;

using static VcsTray.Vfs.Writable.Tree.WalkTree;

namespace VcsTray.Vfs.Writable
{
    internal class SolveBranchNameForUnlock : ISolveBranchNameForUnlock
    {
        internal SolveBranchNameForUnlock(
            Node root,
            ISolveWorkingBranch solveWorkingBranch)
        {
            mRoot = root;
            mSolveWorkingBranch = solveWorkingBranch;
        }

        BranchInfo ISolveBranchNameForUnlock.GetBranchName(
            RepositorySpec repSpec,
            TreeChangedNode node)
        {
            var mountPoint = GetMountPointWithPath(
                mRoot,
                node.GetCmPath(),
                out _);

            // A path with no mount point returns null without asking for a branch.
            if (mountPoint == null)
                return null;

            try
            {
                return mSolveWorkingBranch.GetWorkingBranchWithoutBranchExpansion(
                    mRoot,
                    mountPoint);
            }
            catch (CmSecurityException ex)
            {
                // Security errors are logged with the mount path and turned into a null result.
                mLog.ErrorFormat("The branch for mountpoint '{0}' couldn't be " +
                    "retrieved. Error: {1}",
                    mountPoint.MountPath,
                    ex.Message);
            }

            return null;
        }

        static readonly ILog mLog = LogManager.GetLogger("plasticfs");

        readonly Node mRoot;
        readonly ISolveWorkingBranch mSolveWorkingBranch;
    }
}
