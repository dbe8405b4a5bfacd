/*
 * A workspace tree node that also carries the ClientXlink of an xlinked item. Its Update helpers
 * replace or edit that xlink, set Changed and mark the ancestors through the base
 * MarkParentsAsIncludeChanges, the same way the base Update methods do. Testing replaces the xlink
 * without setting any flags.
 */
using System;
using Codice.CM.Common;
using Codice.Client.Commands.Xlinks;

namespace Codice.Client.Commands.WkTree
{
    public class XlinkWorkspaceTreeNode : WorkspaceTreeNode
    {
        public ClientXlink Xlink { get { return mXlink; } }

        public XlinkWorkspaceTreeNode(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            FileLocalInfo localInfo,
            string name,
            int itemFsProtection,
            ClientXlink xlink,
            int fileIndex) : base(
                repSpec, revInfo, localInfo,
                name, itemFsProtection, fileIndex)
        {
            mXlink = xlink;
        }

        public static bool IsXlinkWkNode(WorkspaceTreeNode wkNode)
        {
            return wkNode is XlinkWorkspaceTreeNode;
        }

        /// <summary>
        /// Gives null both for plain nodes and for xlink nodes whose xlink is null.
        /// </summary>
        public static ClientXlink GetXlink(WorkspaceTreeNode wkNode)
        {
            XlinkWorkspaceTreeNode xlinkWkNode = wkNode as XlinkWorkspaceTreeNode;
            if (xlinkWkNode == null)
                return null;

            return xlinkWkNode.mXlink;
        }

        public static class Update
        {
            public static void UpdateXlink(XlinkWorkspaceTreeNode node, ClientXlink xlink)
            {
                node.mXlink = xlink;
                node.mChange |= WorkspaceTreeNode.ChangeType.Changed;
                WorkspaceTreeNode.Update.MarkParentsAsIncludeChanges(node.Parent);
            }

            /// <summary>
            /// Edits the ClientXlink object in place, so any other holder of the same reference
            /// sees the new changeset. The node must already have an xlink.
            /// </summary>
            public static void UpdateXlinkCset(
                XlinkWorkspaceTreeNode node, long csetId, Guid csetGuid)
            {
                node.mXlink.ChangesetId = csetId;
                node.mXlink.ChangesetGuid = csetGuid;
                node.mChange |= WorkspaceTreeNode.ChangeType.Changed;
                WorkspaceTreeNode.Update.MarkParentsAsIncludeChanges(node.Parent);
            }
        }

        public static class Testing
        {
            public static void UpdateXlink(XlinkWorkspaceTreeNode node, ClientXlink xlink)
            {
                node.mXlink = xlink;
            }
        }

        ClientXlink mXlink;
    }
}
