/*
 * Holds a workspace tree node for revert, with a changeable flag for whether it is on disk.
 */
using Codice.Client.Commands.WkTree;

namespace Codice.Client.BaseCommands.Revert
{
    public class RevertItemInfo
    {
        public readonly WorkspaceTreeNode Node;
        public bool IsOnDisk;

        internal RevertItemInfo(WorkspaceTreeNode node, bool bIsOnDisk)
        {
            Node = node;
            IsOnDisk = bIsOnDisk;
        }
    }
}
