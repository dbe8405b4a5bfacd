// STAND-IN: the repository server's CloudWorkspaceHandler (IServerCloudWorkspaceHandler) for the stand-in repository server
// (stubs/RepositoryServer). Members that no job calls yet throw NotSupportedException naming
// the method; an area implements a member in its own partial file and drops it here.
using System;
using System.Collections.Generic;
using System.Threading;
using Codice.CM.Interfaces;

namespace Stubs.RepositoryServer
{
    partial class CloudWorkspaceHandler : IServerCloudWorkspaceHandler
    {
        public CloudWorkspaceHandler(Store store)
        {
            mStore = store;
        }

        /// <summary>
        /// Each member from here to the end of the class throws NotSupportedException carrying its
        /// own name instead of doing the work the interface method stands for, so any call that
        /// reaches one of them fails at once with that exception.
        /// </summary>
        public void DeleteWorkspace(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("DeleteWorkspace");
        }

        public Codice.CM.Common.Workspaces.CloudWorkspaceList ListWorkspaces(
            uint orgId,
            Codice.CM.Common.Workspaces.ListCloudWorkspacesOptions options,
            int offset,
            int count,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("ListWorkspaces");
        }

        public void ShareWorkspace(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string name,
            List<Codice.CM.Common.SEID> users,
            List<long> sharedItemIds,
            System.Guid trId,
            Codice.CM.Common.SEID callingUser,
            string clientMachine)
        {
            throw new NotSupportedException("ShareWorkspace");
        }

        public void DeleteWorkspaceShare(
            uint orgId,
            Codice.CM.Common.RepId repId,
            List<Codice.CM.Common.SEID> users,
            List<long> sharedItemIds,
            System.Guid trId,
            Codice.CM.Common.SEID callingUser,
            string clientMachine)
        {
            throw new NotSupportedException("DeleteWorkspaceShare");
        }

        public Codice.CM.Common.Workspaces.WorkspaceShareInfo GetWorkspaceShareForCallingUser(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetWorkspaceShareForCallingUser");
        }

        public System.Guid CreateBelbenexConnection(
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
            string clientMachine)
        {
            throw new NotSupportedException("CreateBelbenexConnection");
        }

        public void DeleteBelbenexConnection(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Guid id,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("DeleteBelbenexConnection");
        }

        public void UpdateBelbenexConnectionLocation(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Guid id,
            string name,
            string path,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("UpdateBelbenexConnectionLocation");
        }

        public int UpdateBelbenexConnectionMetadata(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Guid connectionId,
            Codice.CM.Common.Workspaces.BelbenexConnectionMetadata metadata,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("UpdateBelbenexConnectionMetadata");
        }

        public Codice.CM.Common.Workspaces.BelbenexConnectionMetadata GetBelbenexConnectionMetadata(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Guid connectionId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetBelbenexConnectionMetadata");
        }

        public void CreateGitConnection(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string gitServerUrl,
            string gitLfsServerUrl,
            string gitBranchName,
            string gitToken,
            Guid gitAccessId,
            Codice.CM.Common.SEID author,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("CreateGitConnection");
        }

        public Codice.CM.Common.Workspaces.PublishResult PublishGitChanges(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string gitToken,
            string comment,
            Codice.CM.Common.SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            throw new NotSupportedException("PublishGitChanges");
        }

        public Codice.CM.Common.Workspaces.PublishResult PublishBelbenexChanges(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string comment,
            Codice.CM.Common.SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            throw new NotSupportedException("PublishBelbenexChanges");
        }

        public Codice.CM.Common.Workspaces.PullResult PullGitChanges(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string gitToken,
            Codice.CM.Common.Workspaces.WorkbenchMergeResolution resolution,
            Codice.CM.Common.SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            throw new NotSupportedException("PullGitChanges");
        }

        public Codice.CM.Common.Workspaces.PullResult PullBelbenexChanges(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.Workspaces.WorkbenchMergeResolution resolution,
            Codice.CM.Common.SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            throw new NotSupportedException("PullBelbenexChanges");
        }

        readonly Store mStore;
    }
}
