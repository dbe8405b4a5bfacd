/*
 * Maps workspace revisions to the pending changelist that holds them. The first GetChangelist call
 * runs Initialize, which reads every stored changelist of the workspace into a two-level cache:
 * first by mount point id, then by numeric id. Later calls only read that cache, trying the
 * revision's ItemId, then its Id, then its ParentId, and returning the first changelist found or
 * null.
 */
using Codice.Utils;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.Client.Common.Threading;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer.DataStore.ChangeList;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Fileinfo
{
    internal class ChangelistResolver
    {
        internal ChangelistResolver(WorkspaceInfo wkInfo)
        {
            mWkInfo = wkInfo;
        }

        /// <summary>
        /// A null revInfo returns null before anything is loaded. Example: ItemId 10, Id 25 and
        /// ParentId 20 against mount entries {25: A, 20: B} gives A, because Id is checked before
        /// ParentId. Item ids and revision ids share one key space per mount. A negative Id or
        /// ParentId is not looked up.
        /// </summary>
        internal ChangeListInfo GetChangelist(
            MountPointWithPath mountPoint, RevisionInfo revInfo)
        {
            if (revInfo == null)
                return null;

            Initialize();

            Dictionary<long, ChangeListInfo> changesPerId;

            if (!mCache.TryGetValue(mountPoint.Id, out changesPerId))
                return null;

            if (changesPerId.TryGetValue(revInfo.ItemId, out ChangeListInfo changeInfo))
                return changeInfo;

            if (revInfo.Id >= 0 && changesPerId.TryGetValue(revInfo.Id, out changeInfo))
                return changeInfo;

            if (revInfo.ParentId >= 0 && changesPerId.TryGetValue(revInfo.ParentId, out changeInfo))
                return changeInfo;

            return null;
        }

        void Initialize()
        {
            // The flag is set only after the whole loop finishes, so an exception while loading
            // leaves it false and the next call loads again.
            if (bAlreadyInitialized)
                return;

            ChangeListStorage storage = ChangeListStorage.CreateFromWorkspace(mWkInfo);

            List<ChangeListStoreInfo> changelists = storage.LoadChangelists();

            foreach (ChangeListStoreInfo change in changelists)
            {
                string name = change.ChangeListInfo.Name;

                List<MountPointRack> mountPointRacks = change.PerMountPointChanges;

                foreach (MountPointRack mountPointRack in mountPointRacks)
                {
                    if (!mCache.TryGetValue(mountPointRack.MountId,
                            out Dictionary<long, ChangeListInfo> changePerId))
                    {
                        changePerId = new Dictionary<long, ChangeListInfo>();
                        mCache.Add(mountPointRack.MountId, changePerId);
                    }

                    // If one id appears under the same mount in more than one changelist, the
                    // indexer overwrites it, so the changelist loaded last wins.
                    foreach (long id in mountPointRack.Ids)
                        changePerId[id] = change.ChangeListInfo;
                }
            }

            bAlreadyInitialized = true;
        }

        Dictionary<MountPointId, Dictionary<long, ChangeListInfo>> mCache = new Dictionary<MountPointId, Dictionary<long, ChangeListInfo>>();

        bool bAlreadyInitialized = false;

        WorkspaceInfo mWkInfo;
    }
}
