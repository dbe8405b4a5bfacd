/*
 * Serializable data holders for adding items and checking out revisions. AddInfo forms a tree of
 * items to add, each node with a name, item type, filesystem protection value and initial revision
 * type, and children attached through Add. RevisionCheckoutInfo groups the repository, revision,
 * workspace, path and branch of one checkout.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common
{
    [Serializable]
    public class AddInfo
    {
        public string Name;
        public EnumItemType ItemType;
        public int ItemFSProtection;
        public EnumRevisionType InitialRevisionType;
        public List<AddInfo> Children;
        public RevisionInfo RevInfo;

        public AddInfo()
        {
        }

        public AddInfo(
            string name,
            EnumItemType type,
            int ItemFSProtection,
            EnumRevisionType revType)
        {
            Name = name;
            ItemType = type;
            this.ItemFSProtection = ItemFSProtection;
            InitialRevisionType = revType;
        }

        public void Add(AddInfo child)
        {
            // Children stays null until the first Add, so code that reads Children on a leaf node
            // must handle null.
            if (Children == null)
                Children = new List<AddInfo>();

            Children.Add(child);
        }
    }

    [Serializable]
    public class RevisionCheckoutInfo
    {
        public RepositorySpec repSpec;
        public RevisionInfo revInfo;
        public WorkspaceInfo wkInfo;
        public string wkPath;
        public BranchInfo brInfo;
        public bool bIsOnCurrentWorkspace;
    }
}
