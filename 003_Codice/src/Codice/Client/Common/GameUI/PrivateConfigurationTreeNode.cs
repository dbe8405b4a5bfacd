/*
 * A configuration tree node for a private item found on disk: it takes name and size from a
 * file-system node, always counts as loaded, and answers IsDirectory and Timestamp from that node
 * instead of from revision data.
 */
using System;

using Codice.CM.Common.Mount;

namespace Codice.Client.Common.GameUI
{
    public class PrivateConfigurationTreeNode : ConfigurationTreeNode
    {
        public override bool IsDirectory { get { return mFsNode.IsDir; } }
        public override DateTime Timestamp { get { return mFsNode.LastModifiedUtc; } }
        /// <summary>
        /// Kept for the equality comparer, which matches private nodes by name and parent path.
        /// </summary>
        internal string ParentPath { get { return mParentPath; } }

        public PrivateConfigurationTreeNode(MountPoint mount, FsNode node, string parentPath)
            : base(node.Name, mount, true, node.Size)
        {
            mFsNode = node;
            mParentPath = parentPath;
        }

        FsNode mFsNode;
        string mParentPath;
    }
}
