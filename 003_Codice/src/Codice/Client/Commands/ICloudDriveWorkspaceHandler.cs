/*
 * Contract for cloud-drive workspaces: create, delete, rename, list, look up by path and relocate,
 * all working with WorkspaceInfo values. It mirrors the matching IWorkspaceHandler calls, but
 * creation has no out flag and there are no dynamic-workspace calls.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public interface ICloudDriveWorkspaceHandler
    {
        WorkspaceInfo CreateCloudDriveWorkspace(WorkspaceInfo info, bool bSetDefaultSelector);

        void DeleteCloudDriveWorkspace(WorkspaceInfo wkInfo, bool bKeepMetadata);

        void RenameCloudDriveWorkspace(WorkspaceInfo wkInfo, string newName);

        List<WorkspaceInfo> GetCloudDriveWorkspaceList();

        WorkspaceInfo GetCloudDriveWorkspaceFromPath(string path);

        WorkspaceInfo ChangeCloudDriveWorkspaceLocation(WorkspaceInfo wkInfo, string newPath);
    }
}
