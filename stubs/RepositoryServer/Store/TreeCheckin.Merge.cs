// STAND-IN: the xlinks of a checkin on the stand-in repository server (stubs/RepositoryServer):
// an xlink is kept in the tree as an xlink node (its target repository and changeset), with a
// revision of its own item in the parent repository, new when the xlink is added or its target
// changes. Clients expand xlinks themselves (the target changeset's tree).
using System;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Stubs.RepositoryServer
{
    public partial class TreeCheckin
    {
        TreeNode PlaceXlink(TreeNode parent, ChangedNode changed, out bool bParentChanges)
        {
            XlinkTreeNode current = null;
            if (parent.HasChildren)
            {
                foreach (TreeNode child in parent.Children)
                {
                    XlinkTreeNode xlink = child as XlinkTreeNode;
                    if (xlink != null && xlink.Xlink.GUID == changed.Xlink.GUID)
                        current = xlink;
                }
            }

            bParentChanges = current == null || XlinkChangedChecker.IsChanged(current.Xlink, changed.Xlink);
            if (!bParentChanges)
                return new XlinkTreeNode(current.Xlink, current.RevInfo, current.ItemFSProtection);

            RevisionInfo rev = new RevisionInfo();
            mRep.Init(rev, mRep.NewObjectId(), Guid.NewGuid(), DateTime.UtcNow);
            rev.Owner = mOwner;
            rev.Changeset = mCset;
            rev.BranchId = mBranchId;
            rev.Type = EnumRevisionType.enDirectory;
            rev.ItemId = current == null ? NewItem(changed, rev.Type) : current.RevInfo.ItemId;
            rev.ParentId = current == null ? -1 : current.RevInfo.Id;
            NewRevisions.Add(rev);

            if (current != null)
                parent.RemoveChildByReference(current);
            parent.AddChild(new XlinkTreeNode(changed.Xlink, rev, changed.ItemFSProtection));
            mTouched.Add(parent);
            return new XlinkTreeNode(changed.Xlink, rev, changed.ItemFSProtection);
        }
    }
}
