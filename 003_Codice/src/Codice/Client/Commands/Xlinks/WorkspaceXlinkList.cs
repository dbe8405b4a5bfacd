/*
 * Indexes workspace xlinks two ways, by path and by mount id. Add writes both maps, and the
 * getters return null on a miss.
 */
using System.Collections.Generic;
using Codice.CM.Common.Mount;

namespace Codice.Client.Commands.Xlinks
{
    public class WorkspaceXlinkList
    {
        Dictionary<string, WorkspaceXlink> mWorkspaceXlinkByPath = new Dictionary<string, WorkspaceXlink>();
        Dictionary<MountPointId, WorkspaceXlink> mWorkspaceXlinkByMountId = new Dictionary<MountPointId, WorkspaceXlink>();

        public void Add(WorkspaceXlink xlink)
        {
            // Indexer writes replace any earlier entry with the same key. A null Path throws
            // ArgumentNullException before the mount map is written.
            mWorkspaceXlinkByPath[xlink.Path] = xlink;
            mWorkspaceXlinkByMountId[xlink.MountId] = xlink;
        }

        public WorkspaceXlink GetByPath(string cmpath)
        {
            WorkspaceXlink xlink;
            if (mWorkspaceXlinkByPath.TryGetValue(cmpath, out xlink))
                return xlink;
            return null;
        }

        public WorkspaceXlink GetById(MountPointId mountId)
        {
            WorkspaceXlink xlink;
            if (mWorkspaceXlinkByMountId.TryGetValue(mountId, out xlink))
                return xlink;
            return null;
        }

        /// <summary>
        /// Counts only the path map, which Add keeps in step with the mount map unless two xlinks
        /// share one key but not the other.
        /// </summary>
        public bool IsEmpty()
        {
            return mWorkspaceXlinkByPath.Count == 0;
        }

        public List<WorkspaceXlink> GetXLinksList()
        {
            return new List<WorkspaceXlink>(mWorkspaceXlinkByPath.Values);
        }

        public Dictionary<MountPointId, WorkspaceXlink> GetWorkspaceXlinkByMountIdCopy()
        {
            return new Dictionary<MountPointId, WorkspaceXlink>(mWorkspaceXlinkByMountId);
        }
    }
}
