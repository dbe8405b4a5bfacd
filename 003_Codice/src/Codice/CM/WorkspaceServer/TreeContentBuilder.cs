using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.WorkspaceServer
{
    /// <summary>
    /// Serves tree content from data fixed at construction: the tree, the changeset id, the mount
    /// points and the unresolved xlink map. Mount point queries read the stored list directly.
    /// Path-to-repository lookups go through a resolver built on first use from the same list, map
    /// and spec resolver.
    /// </summary>
    public class TreeContentBuilder : TreeContent
    {
        public TreeContentBuilder(
            TreeNode tree,
            long csetId,
            List<MountPointWithPath> mountPoints,
            Dictionary<string, Exception> unresolvedXlinks,
            IRepositorySpecResolver repSpecResolver)
        {
            // Only the spec resolver is checked; GetRootRepSpec and GetMountPoints expect a
            // non-null mount point list.
            CmAssert.CheckForNullParam(repSpecResolver);

            Tree = tree;
            ChangesetId = csetId;

            mMountPoints = mountPoints;
            mUnresolvedXlinks = unresolvedXlinks;
            mRepSpecResolver = repSpecResolver;
        }

        public override RepositoryInfo GetRepositoryInfo(string cmPath)
        {
            return GetMountPointResolver().GetRepositoryInfoFromPath(cmPath);
        }

        public override RepositorySpec GetRootRepSpec()
        {
            // The first mount point with a root id wins; if none has one, the result is null.
            foreach (MountPointWithPath mountPoint in mMountPoints)
            {
                if (mountPoint.Id.IsRoot)
                    return mountPoint.RepSpec;
            }

            return null;
        }

        public override IList<MountPointWithPath> GetMountPoints()
        {
            // The caller gets a new list, so adding to it does not change this object; the mount
            // point objects are the same ones.
            return new List<MountPointWithPath>(mMountPoints);
        }

        public override Dictionary<string, Exception> GetUnresolvedXlinks()
        {
            // The stored dictionary itself is returned, not a copy.
            return mUnresolvedXlinks;
        }

        public override bool IsUnresolvedXlink(string cmPath)
        {
            // A null map counts as having no unresolved xlinks.
            return mUnresolvedXlinks != null && mUnresolvedXlinks.ContainsKey(cmPath);
        }

        IMountPointResolver GetMountPointResolver()
        {
            // The resolver is created once and reused for every later GetRepositoryInfo call.
            if (mMountPointResolver == null)
            {
                mMountPointResolver = new MountPointResolver(
                    mMountPoints,
                    mUnresolvedXlinks,
                    mRepSpecResolver);
            }
            return mMountPointResolver;
        }

        IRepositorySpecResolver mRepSpecResolver;
        List<MountPointWithPath> mMountPoints;
        Dictionary<string, Exception> mUnresolvedXlinks;
        IMountPointResolver mMountPointResolver;
    }
}
