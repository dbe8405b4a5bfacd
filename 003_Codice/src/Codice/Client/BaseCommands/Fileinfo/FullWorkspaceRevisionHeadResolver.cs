/*
 * Finds the head revision of items in a regular workspace by diffing the changeset loaded in the
 * workspace against the selector's target changeset. The diff runs once, on the first lookup that
 * passes the item check, and is stored by mount point and item id. Any item not in that diff keeps
 * its current revision as head.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Client;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands.Fileinfo
{
    internal class FullWorkspaceRevisionHeadResolver : IRevisionHeadResolver
    {
        internal FullWorkspaceRevisionHeadResolver(WorkspaceInfo wkInfo)
        {
            mWkInfo = wkInfo;
        }

        /// <summary>
        /// Null revisions and negative item ids come back unchanged without starting the diff. The
        /// revision from the diff is returned only when the given mount point id matches the one
        /// recorded for that diff entry; otherwise the given revision comes back.
        /// </summary>
        public RevisionInfo GetHeadRevision(
            MountPointWithPath mountPoint, RevisionInfo revInfo)
        {
            if (revInfo == null
                || revInfo.ItemId < 0)
                return revInfo;

            Initialize();

            Dictionary<long, RevisionInfo> itemsCache;
            if (!mItemsCache.TryGetValue(mountPoint.Id, out itemsCache))
                return revInfo;

            RevisionInfo result;
            if (itemsCache.TryGetValue(revInfo.ItemId, out result))
                return result;

            return revInfo;
        }

        void Initialize()
        {
            if (mbInitialized)
                return;

            List<ClientDiff> changes = GetDifferences();
            foreach (ClientDiff clientDiff in changes)
            {
                // Deleted entries are skipped, so such items report their current
                // revision as head.
                if (clientDiff.Diff.Status == Difference.DiffNodeStatus.Deleted)
                    continue;

                if (clientDiff.Diff.RevInfo == null)
                    continue;

                Dictionary<long, RevisionInfo> mountPointItems;
                if (!mItemsCache.TryGetValue(clientDiff.Mount.Id, out mountPointItems))
                {
                    mountPointItems = new Dictionary<long, RevisionInfo>();
                    mItemsCache.Add(clientDiff.Mount.Id, mountPointItems);
                }

                // A later diff entry for the same item in the same mount replaces an earlier one.
                mountPointItems[clientDiff.Diff.RevInfo.ItemId] =
                    clientDiff.Diff.RevInfo;
            }

            mbInitialized = true;
        }

        List<ClientDiff> GetDifferences()
        {
            IWorkspaceTreeHandler wkTreeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();
            ISelectorHandler selHandler =
                CmConnection.Get().GetWorkspaceSelectorHandler();

            long loadedChangeset = wkTreeHandler.GetLoadedChangeset(mWkInfo);
            long targetChangeset = selHandler.GetTargetChangeset(mWkInfo);

            // When the workspace already sits on its target changeset there is nothing newer, so
            // no diff is requested and every lookup returns the given revision.
            if (loadedChangeset == targetChangeset)
                return new List<ClientDiff>();

            // The diff starts at the workspace root mount; each entry carries its own mount point,
            // which becomes the cache key.
            MountPointWithPath mountPoint =
                wkTreeHandler.GetMountPointFromPath(mWkInfo, mWkInfo.ClientPath);

            DiffChangesetCmdImpl cmdDiff = new DiffChangesetCmdImpl(null);
            return cmdDiff.Diff(
                mountPoint, loadedChangeset, targetChangeset, DiffModifiers.None);
        }

        bool mbInitialized = false;

        WorkspaceInfo mWkInfo;

        Dictionary<MountPointId, Dictionary<long, RevisionInfo>>
            mItemsCache = new Dictionary<MountPointId, Dictionary<long, RevisionInfo>>();
    }
}
