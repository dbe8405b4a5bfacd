/*
 * Finds the client xlink for a mount point by looking it up among the xlinks of the workspace head
 * tree. If the head tree has no entry, it falls back to xlinks added as pending changes in the
 * workspace tree. The head tree is read on the first GetClientXlink call and kept in a dictionary
 * keyed by mount id plus xlink repository spec for the life of the instance. A mount point that
 * matches neither source, or whose head xlink is unresolved, ends in a CmClientException rather
 * than a null result.
 */
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Commands.Tree;
using Codice.Client.BaseCommands;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.Tree;
using Codice.CM.WorkspaceServer.Tree.GameUI;

namespace Codice.CM.WorkspaceServer.BranchExpansion
{
    internal class HeadClientXlinkFinder : CheckoutBranchSolver.IClientXlinkFinder
    {
        internal HeadClientXlinkFinder(WorkspaceInfo wkInfo)
        {
            mWkInfo = wkInfo;
        }

        public ClientXlink GetClientXlink(MountPointWithPath mount)
        {
            // The cache is built once and never rebuilt, so head changes made after the first call
            // are not seen by this instance.
            if (!IsInitialized())
                BuildXlinksCache();

            return GetClientXlinkFromCache(mount);
        }

        ClientXlink GetClientXlinkFromCache(MountPointWithPath mount)
        {
            XlinkInfo xlinkInfo;
            // A miss in the head tree can still be an xlink that was added in the workspace and
            // not yet checked in.
            if (!mHeadXlinksCache.TryGetValue(mount.Mount, out xlinkInfo)) {
                ClientXlink addedXlink = GetAddedXlink(mWkInfo, mount);
                if (addedXlink != null)
                    return addedXlink;

                throw new CmClientException("GAMEUI_CO_BR_MISSING_XLINK", mount.MountPath);
            }

            if (!xlinkInfo.Xlink.IsUnresolved)
                return xlinkInfo.Xlink;

            // An unresolved xlink with no recorded error gets an empty message argument; otherwise
            // the error becomes the inner exception and its message is shown.
            if (xlinkInfo.ResolutionError == null) 
                throw new CmClientException("GAMEUI_CO_BR_UNRESOLVED_XLINK",
                    mount.MountPath, string.Empty);

            throw new CmClientException(xlinkInfo.ResolutionError,
                "GAMEUI_CO_BR_UNRESOLVED_XLINK",
                mount.MountPath, xlinkInfo.ResolutionError.Message);
        }

        bool IsInitialized()
        {
            return mHeadXlinksCache != null;
        }

        void BuildXlinksCache()
        {
            mHeadXlinksCache = new Dictionary<MountPoint, XlinkInfo>();

            HeadTreeContent<TreeNode> headTree = HeadTreeSolver.GetHeadTreeContent(mWkInfo);

            foreach (XlinkInfo xlinkInfo in headTree.Xlinks) {
                MountPoint xlinkMountPoint = new MountPoint(xlinkInfo.MountId, xlinkInfo.Xlink.RepSpec);
                mHeadXlinksCache[xlinkMountPoint] = xlinkInfo;
            }
        }

        static ClientXlink GetAddedXlink(
            WorkspaceInfo wkInfo, MountPointWithPath mount)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            if (wkTree == null)
                return null;

            // The changes tree is read only under the tree's reader lock, and the lock is released
            // in finally even when the lookup returns early.
            wkTree.AcquireReaderLock();
            try {
                TreeChangedNode changesTreeRootNode = wkTree.UnsafeGetInternalChangesTree(false);

                if (changesTreeRootNode == null)
                    return null;

                TreeChangedNode changedNode = TreeWalker.GetNodeForPath(mount.MountPath,
                    changesTreeRootNode) as TreeChangedNode;

                if (changedNode == null)
                    return null;

                // Only a node that is both added and an xlink counts; an xlinked node that was not
                // added falls through to null.
                if (!changedNode.Added || !changedNode.Xlinked)
                    return null;

                return changedNode.ClientXLink;
            } finally {
                wkTree.ReleaseReaderLock();
            }
        }

        Dictionary<MountPoint, XlinkInfo> mHeadXlinksCache;
        WorkspaceInfo mWkInfo;
    }
}
