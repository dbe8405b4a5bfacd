/*
 * Adapts an IWorkspaceItemFinder to the MergePathResolver.IPathFinder interface by fixing the
 * workspace and mount point given at construction. Path resolution callers then pass only item ids
 * and cm paths. Every method forwards straight to the finder with those stored values.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.Merge
{
    public class WorkspaceNodeFinder : MergePathResolver.IPathFinder
    {
        public WorkspaceNodeFinder(
            WorkspaceInfo wkInfo, MountPointWithPath mount, IWorkspaceItemFinder wkItemFinder)
        {
            mWkInfo = wkInfo;
            mMount = mount;
            mWkItemFinder = wkItemFinder;
        }

        public string GetItemPath(object itemId)
        {
            return mWkItemFinder.GetItemCmPath(mWkInfo, mMount, itemId);
        }

        public bool IsValidPathForItem(string cmPath, object itemId)
        {
            // The validity check receives only the mount id, while the other lookups receive the
            // whole mount with its path.
            return mWkItemFinder.IsValidCmPathForItem(
                mWkInfo, mMount.Id, cmPath, itemId);
        }

        public List<string> GetValidPathsForItems(
            List<string> itemCmPaths, List<object> itemIds)
        {
            return mWkItemFinder.GetValidCmPathsForItems(
                mWkInfo, mMount, itemCmPaths, itemIds);
        }

        public void Invalidate()
        {
            // Invalidation is forwarded for this workspace only; the mount is not passed.
            mWkItemFinder.InvalidateItemFinder(mWkInfo);
        }

        internal bool IsItemUnderFolder(string itemCmPath, object itemId, object folderId)
        {
            return mWkItemFinder.IsItemUnderFolder(mWkInfo, mMount, itemCmPath, itemId, folderId);
        }

        WorkspaceInfo mWkInfo;
        MountPointWithPath mMount;
        IWorkspaceItemFinder mWkItemFinder;
    }
}
