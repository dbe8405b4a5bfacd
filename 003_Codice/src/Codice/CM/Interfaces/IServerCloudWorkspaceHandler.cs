/*
 * Declares the cloud workspace calls: creating, deleting and listing workspaces, sharing them with
 * users, and managing BELBENEX and Git connections through which changes are published and pulled.
 * Every call takes orgId first and carries a caller SEID and clientMachine. The share calls name
 * that SEID callingUser, which keeps it apart from the users list they act on. CreateWorkspace
 * returns a RepId, the type most other calls take to name a workspace. The publish and pull calls
 * take a CancellationToken as their last parameter.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Codice.CM.Interfaces
{
    /// <summary>
    /// Server calls for cloud workspaces, their shares and their BELBENEX and Git connections. Unlike
    /// the branch calls, several of these take no trId.
    /// </summary>
    public interface IServerCloudWorkspaceHandler
    {
        /// <summary>
        /// Takes the new workspace name and an author SEID alongside the calling user.
        /// </summary>
        Codice.CM.Common.RepId CreateWorkspace(
            uint orgId,
            string name,
            Codice.CM.Common.SEID author,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Removes a workspace by RepId alone; there is no trId and no return value.
        /// </summary>
        void DeleteWorkspace(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Pages through workspaces with an int offset and count next to the
        /// ListCloudWorkspacesOptions, and returns one CloudWorkspaceList rather than a plain
        /// collection.
        /// </summary>
        Codice.CM.Common.Workspaces.CloudWorkspaceList ListWorkspaces(
            uint orgId,
            Codice.CM.Common.Workspaces.ListCloudWorkspacesOptions options,
            int offset,
            int count,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Shares the workspace under name with a List of user SEIDs and a List of long
        /// sharedItemIds. DeleteWorkspaceShare below takes the same two lists but no name.
        /// </summary>
        void ShareWorkspace(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string name,
            List<Codice.CM.Common.SEID> users,
            List<long> sharedItemIds,
            System.Guid trId,
            Codice.CM.Common.SEID callingUser,
            string clientMachine);

        void DeleteWorkspaceShare(
            uint orgId,
            Codice.CM.Common.RepId repId,
            List<Codice.CM.Common.SEID> users,
            List<long> sharedItemIds,
            System.Guid trId,
            Codice.CM.Common.SEID callingUser,
            string clientMachine);

        /// <summary>
        /// Both share reads are keyed to the caller's SEID. This one returns a List of
        /// WorkspaceShareInfo for the org, and the next returns a single WorkspaceShareInfo for one
        /// RepId.
        /// </summary>
        List<Codice.CM.Common.Workspaces.WorkspaceShareInfo> GetWorkspaceSharesForCallingUser(
            uint orgId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.Workspaces.WorkspaceShareInfo GetWorkspaceShareForCallingUser(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Describes the connection by name and path and by targetServer, targetRepId, targetId and
        /// targetType. The returned Guid is the type that the delete, location, metadata update and
        /// metadata read calls take as the connection id.
        /// </summary>
        System.Guid CreateBelbenexConnection(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string name,
            string path,
            string targetServer,
            Codice.CM.Common.RepId targetRepId,
            int targetId,
            Codice.CM.Common.Workspaces.BelbenexConnectionTargetType targetType,
            Codice.CM.Common.SEID author,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        void DeleteBelbenexConnection(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Guid id,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Takes only name and path besides the ids; no target field is passed here.
        /// </summary>
        void UpdateBelbenexConnectionLocation(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Guid id,
            string name,
            string path,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Unlike UpdateBelbenexConnectionLocation, this call takes a trId and returns an int.
        /// </summary>
        int UpdateBelbenexConnectionMetadata(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Guid connectionId,
            Codice.CM.Common.Workspaces.BelbenexConnectionMetadata metadata,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        List<Codice.CM.Common.Workspaces.BelbenexConnectionInfo> GetBelbenexConnections(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.Workspaces.BelbenexConnectionMetadata GetBelbenexConnectionMetadata(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Guid connectionId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Returns nothing, so unlike CreateBelbenexConnection no Guid is handed back for this
        /// connection. gitToken is sent as a plain string parameter.
        /// </summary>
        void CreateGitConnection(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string gitServerUrl,
            string gitLfsServerUrl,
            string gitBranchName,
            string gitToken,
            Guid gitAccessId,
            Codice.CM.Common.SEID author,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Git publish and pull pass a gitToken on each call, while the BELBENEX forms pass none.
        /// Both publish forms take a comment and return PublishResult.
        /// </summary>
        Codice.CM.Common.Workspaces.PublishResult PublishGitChanges(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string gitToken,
            string comment,
            Codice.CM.Common.SEID user,
            string clientMachine,
            CancellationToken ct);

        Codice.CM.Common.Workspaces.PublishResult PublishBelbenexChanges(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string comment,
            Codice.CM.Common.SEID user,
            string clientMachine,
            CancellationToken ct);

        /// <summary>
        /// The pull calls take a WorkbenchMergeResolution in place of a comment and return
        /// PullResult.
        /// </summary>
        Codice.CM.Common.Workspaces.PullResult PullGitChanges(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string gitToken,
            Codice.CM.Common.Workspaces.WorkbenchMergeResolution resolution,
            Codice.CM.Common.SEID user,
            string clientMachine,
            CancellationToken ct);

        Codice.CM.Common.Workspaces.PullResult PullBelbenexChanges(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.Workspaces.WorkbenchMergeResolution resolution,
            Codice.CM.Common.SEID user,
            string clientMachine,
            CancellationToken ct);
    }
}
