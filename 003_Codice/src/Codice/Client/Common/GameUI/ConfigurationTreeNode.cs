/*
 * A node in a workspace configuration tree that pairs an item's name with its revision, mount
 * point, optional xlink and optional local file info, plus UI state such as a checked flag and a
 * status string. Children live in a list that AddChild creates lazily, so a leaf's Children is
 * null until a child is added. The loaded flag also seeds the checked state, and size comes from
 * the revision unless the protected constructor or SetCalculatedSize supplies it.
 * PrivateConfigurationTreeNode builds on the protected constructor and overrides IsDirectory and
 * Timestamp.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.Client.Commands;

namespace Codice.Client.Common.GameUI
{
    /// <summary>
    /// The debugger shows a node as its name, an at sign and its repository name.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{mName}@{mMount.RepSpec.Name}")]
    public class ConfigurationTreeNode
    {
        public bool IsLoaded { get { return mbIsLoaded; } }
        public bool IsLoadedOnServer { get { return mbIsLoadedOnServer; } }
        public bool IsChecked { get { return mbIsChecked; } set { mbIsChecked = value; } }
        public string Name { get { return mName; } }
        public RevisionInfo RevInfo { get { return mRevInfo; } }
        /// <summary>
        /// Goes through Mount, so it needs a node with a mount; with a null Mount this throws
        /// NullReferenceException.
        /// </summary>
        public RepositorySpec RepSpec { get { return Mount.RepSpec; } }
        public MountPoint Mount { get { return mMount; } }
        public ClientXlink Xlink { get { return mXlink; } }
        public List<ConfigurationTreeNode> Children { get { return mChildren; } }
        /// <summary>
        /// Treats both a null list and an empty list as having no children.
        /// </summary>
        public bool HasChildren { get { return Children != null && Children.Count > 0; } }
        public FileLocalInfo LocalInfo { get { return mLocalInfo; } }
        public string Status { get { return mStatus; } set { mStatus = value; } }
        public bool IsXlink { get { return mXlink != null; } }
        public int ItemFsProtection { get { return mItemFsProtection; } }

        public virtual bool IsDirectory
        {
            get
            {
                // A node without revision info counts as a directory unless a subclass overrides
                // this.
                if (mRevInfo == null)
                    return true;

                return mRevInfo.Type == EnumRevisionType.enDirectory;
            }
        }

        public bool IsAdded
        {
            get
            {
                // Both the revision id and its parent id must be -1; a node without revision info
                // is never reported as added.
                return mRevInfo != null &&
                    mRevInfo.Id == -1 &&
                    mRevInfo.ParentId == -1;
            }
        }

        public virtual DateTime Timestamp
        {
            get
            {
                // Local file info wins over the revision timestamp; with neither,
                // DateTime.MinValue is returned.
                if (mLocalInfo != null)
                    return mLocalInfo.UtcTimestamp;

                return mRevInfo != null ? mRevInfo.UtcTimeStamp : DateTime.MinValue;
            }
        }

        public object ItemId
        {
            get
            {
                // The xlink GUID takes precedence over the revision's item id.
                if (mXlink != null)
                    return mXlink.GUID;

                if (mRevInfo != null)
                    return mRevInfo.ItemId;

                // A node with neither xlink nor revision is flagged through CmAssert, and null is
                // returned if execution continues.
                CmAssert.AssertTrue(false, "The node has not any type of id");

                return null;
            }
        }

        public bool IsUnresolvedXlink
        {
            get
            {
                // A node that is not an xlink is never an unresolved xlink.
                if (mXlink == null)
                    return false;

                return mXlink.IsUnresolved;
            }
        }

        public ConfigurationTreeNode(string name, RevisionInfo revInfo,
            MountPoint mount, FileLocalInfo localInfo, ClientXlink xlink,
            int itemFsProtection, bool bIsLoaded)
        {
            mName = name;
            mRevInfo = revInfo;
            // Size starts from the revision, or 0 without one; SetCalculatedSize may replace it
            // later.
            mSize = revInfo != null ? revInfo.Size : 0;
            mMount = mount;
            mXlink = xlink;
            mbIsLoaded = bIsLoaded;
            mLocalInfo = localInfo;
            mItemFsProtection = itemFsProtection;
            // Loaded nodes start checked and unloaded ones start unchecked.
            mbIsChecked = bIsLoaded;
        }

        /// <summary>
        /// For nodes with no revision, xlink or local info: the caller gives the size directly, and
        /// ItemFsProtection keeps its -1 default.
        /// </summary>
        protected ConfigurationTreeNode(string name, MountPoint mount, bool bIsLoaded, long size)
        {
            mName = name;
            mSize = size;
            mMount = mount;
            mbIsLoaded = bIsLoaded;
            mbIsChecked = bIsLoaded;
        }

        public long GetSize()
        {
            return mSize;
        }

        public void SetCalculatedSize(long size)
        {
            mSize = size;
        }

        public void SetAsLoadedOnServer()
        {
            mbIsLoadedOnServer = true;
        }

        public void AddChild(ConfigurationTreeNode child)
        {
            if (mChildren == null)
                mChildren = new List<ConfigurationTreeNode>();

            mChildren.Add(child);
        }

        public void ToggleCheck()
        {
            mbIsChecked = !mbIsChecked;
        }

        public void SetHeadXlinkRooRevision(RevisionInfo rev)
        {
            // Only an xlink node that is not loaded may take a revision this way; this check runs
            // before the null check, so a wrong node reports NotSupportedException even for a null
            // argument.
            if (mXlink == null || mbIsLoaded)
                throw new NotSupportedException("The revision can only be set for a head xlink node.");

            if (rev == null)
                throw new ArgumentNullException("rev");

            mRevInfo = rev;
        }

        public void SetLocalInfo(FileLocalInfo localInfo)
        {
            mLocalInfo = localInfo;
        }

        public void SetNameForTesting(string name)
        {
            mName = name;
        }

        /// <summary>
        /// Copies a node's own fields but not its children, so the copy's Children is null. The
        /// constructor resets size from the revision and checked state from loaded, so size,
        /// checked, server-loaded flag and status are copied afterwards; revision, mount, local
        /// info and xlink references are shared. A PrivateConfigurationTreeNode comes back as a
        /// plain ConfigurationTreeNode, so its IsDirectory and Timestamp overrides do not carry
        /// over.
        /// </summary>
        public static ConfigurationTreeNode CloneWithoutChildren(ConfigurationTreeNode node)
        {
            ConfigurationTreeNode newNode = new ConfigurationTreeNode(
                node.Name, node.RevInfo, node.Mount,
                node.LocalInfo, node.Xlink, node.ItemFsProtection, node.IsLoaded);

            newNode.mSize = node.mSize;
            newNode.mbIsChecked = node.mbIsChecked;
            newNode.mbIsLoadedOnServer = node.mbIsLoadedOnServer;
            newNode.mStatus = node.mStatus;

            return newNode;
        }

        bool mbIsChecked;
        bool mbIsLoaded;
        string mName;
        RevisionInfo mRevInfo;
        MountPoint mMount;
        FileLocalInfo mLocalInfo;
        ClientXlink mXlink;
        List<ConfigurationTreeNode> mChildren;

        long mSize = 0;
        bool mbIsLoadedOnServer = false;
        /// <summary>
        /// -1 stays when the protected constructor is used.
        /// </summary>
        int mItemFsProtection = -1;
        string mStatus = string.Empty;
    }
}
