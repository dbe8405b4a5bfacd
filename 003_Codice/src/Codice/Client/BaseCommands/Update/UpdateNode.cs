/*
 * Bundles, for one item under update, its workspace tree node, repository tree node, file system
 * node, mount and path. Only the workspace node can change, through UpdateWorkspaceNode. A null
 * WkNode marks an item with no workspace node yet, which UpdateWorkspaceTree treats as new.
 */
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;
using CmTreeNode = Codice.CM.Common.Tree.TreeNode;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands.Update
{
    class UpdateNode
    {
        internal UpdateNode(
            WorkspaceTreeNode wkNode,
            CmTreeNode treeNode,
            FsNode fsNode,
            MountPoint mount,
            string path)
        {
            WkNode = wkNode;
            TreeNode = treeNode;
            FsNode = fsNode;
            Mount = mount;
            Path = path;
        }

        internal void UpdateWorkspaceNode(WorkspaceTreeNode wkNode)
        {
            WkNode = wkNode;
        }

        internal WorkspaceTreeNode WkNode;
        internal readonly string Path;
        internal readonly CmTreeNode TreeNode;
        internal readonly FsNode FsNode;
        internal readonly MountPoint Mount;
    }
}
