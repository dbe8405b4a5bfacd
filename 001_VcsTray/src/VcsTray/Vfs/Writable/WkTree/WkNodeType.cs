// UpdateWorkspaceContentFromWorkspaceTree compares the node type byte of each plastic.wktree row
// with WkNodeType. The values are the ones 003's writer stores (WriteWorkspaceTree.GetNodeType,
// EnumWorkspaceTreeNodeType).
using Codice.CM.WorkspaceServer.DataStore.WkTree;

namespace VcsTray.Vfs.Writable.WkTree
{
    internal enum WkNodeType : byte
    {
        Directory = EnumWorkspaceTreeNodeType.DIRECTORY,
        File = EnumWorkspaceTreeNodeType.FILE,

        // The reader passes "Type == FileXlink" as the xlink's writable flag: the changeset
        // (read-only) xlink is type 2 and the branch (writable) xlink is type 3.
        DirectoryXlink = EnumWorkspaceTreeNodeType.CHANGESET_XLINK,
        FileXlink = EnumWorkspaceTreeNodeType.BRANCH_XLINK,
    }
}
