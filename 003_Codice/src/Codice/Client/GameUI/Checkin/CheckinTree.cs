/*
 * Node in a tree of checkin units, one for the workspace root and one for each xlinked mount that
 * is checked in. Each node holds its repository, branch, head changeset and changed-node subtree.
 * After the checkin it also records the created changeset and any after-checkin trigger error.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Mount;

namespace Codice.Client.GameUI.Checkin
{
    public class CheckinTree
    {
        public bool HasChildren { get { return Children != null && Children.Count > 0; } }
        /// <summary>
        /// A node without a branch is treated as a shelve, so GetBranchId then returns -1.
        /// </summary>
        public bool IsShelve { get { return BrInfo == null; } }

        public MountPointWithPath Mount;
        public RepositoryInfo RepInfo;
        public TreeChangedNode HeadChgTree;
        public BranchInfo BrInfo;
        public long HeadChangeset;
        public TreeChangedNode XlinkNode;
        public List<CheckinTree> Children;

        // Checkin specific
        internal bool bIsCommited;
        /// <summary>
        /// Stays at -1 until a changeset id is assigned.
        /// </summary>
        public long CreatedChangesetId = -1;

        // Informed after the checkin only when an error happens
        internal System.Exception AfterCiTriggerError;

        public long GetBranchId()
        {
            return IsShelve ? -1 : BrInfo.Id;
        }

        /// <summary>
        /// The child list is created on the first add, so HasChildren is false until then.
        /// </summary>
        public void AddChild(CheckinTree child)
        {
            if (Children == null)
                Children = new List<CheckinTree>();

            Children.Add(child);
        }
    }
}
