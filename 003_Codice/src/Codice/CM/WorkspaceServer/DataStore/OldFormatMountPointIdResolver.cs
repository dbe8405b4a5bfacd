/*
 * Maps a bare mount GUID to the workspace's mount point id, resolving only GUIDs that appear on
 * exactly one mount in the workspace tree. Build scans the mount list once and sorts each GUID
 * into a unique map or an ambiguous set. GetMountPointId then answers from those two collections
 * and gives null for any GUID that is unknown or ambiguous.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer.Tree;
using Codice.LogWrapper;
using System.Collections.Generic;

namespace Codice.CM.WorkspaceServer.DataStore
{
    public class OldFormatMountPointIdResolver
    {
        public static OldFormatMountPointIdResolver Build(WorkspaceInfo wkInfo)
        {
            IList<MountPointWithPath> mounts = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo).GetMountPoints();

            OldFormatMountPointIdResolver result = new OldFormatMountPointIdResolver();

            // Example: mounts with GUIDs A, B, A leave B in the unique map and A only in the
            // ambiguous set; a further A is skipped by the first check.
            foreach (MountPointWithPath mount in mounts)
            {
                if (result.mIdsWithsMultipleMounts.ContainsKey(mount.Id.Id))
                    continue;

                if (!result.mMountByUniqueId.ContainsKey(mount.Id.Id))
                {
                    result.mMountByUniqueId.Add(mount.Id.Id, mount.Id);
                    continue;
                }

                result.mIdsWithsMultipleMounts.Add(mount.Id.Id, null);
                result.mMountByUniqueId.Remove(mount.Id.Id);
            }

            return result;
        }

        public MountPointId GetMountPointId(System.Guid id)
        {
            MountPointId mountId;
            if (mMountByUniqueId.TryGetValue(id, out mountId))
                return mountId;

            if (mIdsWithsMultipleMounts.ContainsKey(id))
            {
                mLog.DebugFormat("The old mount id {0} cannot be resolved because there are multiple choices for it.", id);
            }

            return null;
        }

        private OldFormatMountPointIdResolver()
        {
        }

        Dictionary<System.Guid, MountPointId> mMountByUniqueId =
            new Dictionary<System.Guid, MountPointId>();


        /// <summary>
        /// Used as a set: only the keys matter, and every value is null.
        /// </summary>
        Dictionary<System.Guid, object> mIdsWithsMultipleMounts =
            new Dictionary<System.Guid, object>();

        static readonly ILog mLog = LogManager.GetLogger("WorkspaceDataStore");
    }
}
