/*
 * Server operations for cloud workspaces, each addressed by RepId. They create, delete and list
 * workspaces, with paging by offset and count, share items with users and revoke those shares, and
 * manage connections stored in a workspace. A connection is created under a Guid, and that Guid is
 * then used to relocate it, update or read its metadata, or delete it.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Workspaces;

namespace Codice.CM.Interfaces
{
    public interface ICloudWorkspaceHandler
    {
        RepId CreateWorkspace(string name);

        void DeleteWorkspace(RepId repId);

        CloudWorkspaceList ListWorkspaces(
            ListCloudWorkspacesOptions options,
            int offset,
            int count);

        void ShareWorkspace(
            RepId repId,
            string name,
            List<SEID> users,
            List<long> sharedItemIds);

        void DeleteWorkspaceShare(
            RepId repId,
            List<SEID> users,
            List<long> sharedItemIds);

        /// <summary>
        /// Shares are resolved for the calling user, so no user parameter is passed.
        /// </summary>
        List<WorkspaceShareInfo> GetWorkspaceSharesForCallingUser();

        WorkspaceShareInfo GetWorkspaceShareForCallingUser(RepId repId);

        Guid CreateBelbenexConnection(
            RepId repId,
            string name,
            string path,
            string targetServer,
            RepId targetRepId,
            int targetId,
            BelbenexConnectionTargetType targetType);

        void DeleteBelbenexConnection(RepId repId, Guid id);

        void UpdateBelbenexConnectionLocation(RepId repId, Guid id, string name, string path);

        int UpdateBelbenexConnectionMetadata(
            RepId repId,
            Guid connectionId,
            BelbenexConnectionMetadata metadata);

        List<BelbenexConnectionInfo> GetBelbenexConnections(RepId repId);

        BelbenexConnectionMetadata GetBelbenexConnectionMetadata(
            RepId repId,
            Guid connectionId);
    }
}
