/*
 * Contract with one method taking a workspace, a mount point id and an item id.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands
{
    public interface IAfterUndoIncomingChangesFileConflict
    {
        void RemoveFileConflict(WorkspaceInfo wkInfo, MountPointId mountId, long itemId);
    }
}
