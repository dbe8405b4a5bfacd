/*
 * Looks up the client xlink of a mount point directly in the workspace tree, which is fetched once
 * at construction; when the workspace has no tree, every lookup returns null instead of throwing.
 */
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer.Tree;

namespace Codice.CM.WorkspaceServer.BranchExpansion
{
    internal class WorkspaceClientXlinkFinder : CheckoutBranchSolver.IClientXlinkFinder
    {
        internal WorkspaceClientXlinkFinder(WorkspaceInfo wkInfo)
        {
            mWkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
        }

        public ClientXlink GetClientXlink(MountPointWithPath mount)
        {
            if (mWkTree == null)
                return null;

            return mWkTree.GetXlinkForMountPoint(mount);
        }

        WorkspaceTree mWkTree;
    }
}
