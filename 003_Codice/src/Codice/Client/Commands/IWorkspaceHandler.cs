/*
 * Contract for managing regular and dynamic workspaces. It covers create, delete, rename and list,
 * registering an existing workspace from a path, lookup by name, id or path, and relocation.
 * Dynamic workspaces add calls that check or wait for mounting.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public interface IWorkspaceHandler
    {
        /// <summary>
        /// The out flag wasExistingWorkspace must be assigned on every normal return, as C#
        /// requires.
        /// </summary>
        WorkspaceInfo CreateWorkspace(
            WorkspaceInfo info,
            bool bSetDefaultSelector,
            out bool wasExistingWorkspace);

        WorkspaceInfo CreateDynamicWorkspace(
            WorkspaceInfo wkInfo,
            string initialTreeSpec);

        bool IsDynamicWorkspaceMounted(
            WorkspaceInfo wkInfo);

        /// <summary>
        /// The single-workspace wait takes a maximum wait time, while the list form below takes one
        /// timeout for the whole list.
        /// </summary>
        void WaitUntilDynamicWorkspaceIsMounted(
            WorkspaceInfo wkInfo, TimeSpan maxWaitTime);

        void WaitUntilAllDynamicWorkspacesAreMounted(
            List<WorkspaceInfo> wks, TimeSpan timeout);

        void DeleteWorkspace(WorkspaceInfo wkInfo, bool bKeepMetadata);

        void RenameWorkspace(WorkspaceInfo wkInfo, string newName);

        WorkspaceInfo[] GetWorkspaceList();
        WorkspaceInfo AddExistingWorkspace(string path);

        WorkspaceInfo GetWorkspaceInfo(string workspacename);

        WorkspaceInfo GetWorkspaceInfo(Guid wkId);
        WorkspaceInfo GetWorkspaceFromPath(string path);

        /// <summary>
        /// Overload of the path lookup that adds the bFetchOnDisk flag.
        /// </summary>
        WorkspaceInfo GetWorkspaceFromPath(string path, bool bFetchOnDisk);

        WorkspaceInfo ChangeWorkspaceLocation(WorkspaceInfo wkInfo, string newPath);
    }
}
