/*
 * Builds workspace tree nodes for the operations checker, either from a name and revision or as
 * copies of existing nodes. CreateNode makes a standard node when no xlink is given and an xlink
 * node otherwise. For an xlink node with no revision it supplies a placeholder directory revision.
 * BuildChangedNode clones a node and attaches the source node's children to the clone. The mount
 * passed to the constructor supplies the repository spec for every node created here.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.Client.Common;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common.WkTree;

namespace Codice.CM.WorkspaceServer.Tree.OperationsChecker
{
    internal class ChangedWkNodeBuilder
    {
        internal ChangedWkNodeBuilder(MountPointWithPath mount)
        {
            mMount = mount;
        }

        internal WorkspaceTreeNode CreateNode(
            string name,
            RevisionInfo revInfo,
            Xlink xlink,
            int itemFsProtection)
        {
            if (xlink == null)
            {
                return WorkspaceNodeBuilder.CreateStandardNode(
                    mMount.RepSpec,
                    revInfo,
                    null,
                    name,
                    itemFsProtection);
            }

            // An xlink node needs a revision, so when none is given the builder's shared
            // placeholder directory revision is used.
            if (revInfo == null)
                revInfo = GetFakeXlinkRootRev();

            // The node receives the result of ClientXlink.Clone rather than the caller's xlink
            // instance.
            return WorkspaceNodeBuilder.CreateXlinkNode(
                mMount.RepSpec,
                revInfo,
                null,
                name,
                itemFsProtection,
                ClientXlink.Clone(xlink));
        }

        internal WorkspaceTreeNode BuildChangedNode(WorkspaceTreeNode node)
        {
            WorkspaceTreeNode changedNode = CreateNode(node);

            if (!node.HasChildren)
                return changedNode;

            // Child storage is sized up front from the source node's child count before any child
            // is added.
            changedNode.InitChildrenWithKnownSize(node.ChildrenCount);

            // Children go in through Raw.AddWithoutParentUpdate, so the same child objects end up
            // listed under both the source node and the clone.
            foreach (WorkspaceTreeNode child in node.Children)
                WorkspaceTreeNode.Raw.AddWithoutParentUpdate(
                    changedNode, child);

            return changedNode;
        }

        WorkspaceTreeNode CreateNode(WorkspaceTreeNode node)
        {
            return WorkspaceNodeCloner.CloneNode(node, node.Name);
        }

        /// <summary>
        /// Lazily creates one placeholder directory revision per builder and returns that same
        /// instance afterward. Its owner and timestamp are therefore fixed at the first call, and
        /// every xlink node built with it shares the one object.
        /// </summary>
        RevisionInfo GetFakeXlinkRootRev()
        {
            if (mFakeXinkRootRev == null)
            {
                mFakeXinkRootRev = new RevisionInfo();
                mFakeXinkRootRev.Id = 4;
                mFakeXinkRootRev.ParentId = -1;
                mFakeXinkRootRev.BranchId = 3;
                mFakeXinkRootRev.Owner = UserInfo.Get().GetCurrentSEID();
                mFakeXinkRootRev.Changeset = 0;
                mFakeXinkRootRev.ItemId = 2;
                mFakeXinkRootRev.Type = EnumRevisionType.enDirectory;
                mFakeXinkRootRev.UtcTimeStamp = DateTime.UtcNow;
            }
            return mFakeXinkRootRev;
        }

        MountPointWithPath mMount;
        RevisionInfo mFakeXinkRootRev;
    }
}
