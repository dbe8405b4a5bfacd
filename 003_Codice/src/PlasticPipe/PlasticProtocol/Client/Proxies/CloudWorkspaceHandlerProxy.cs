/*
 * Implements ICloudWorkspaceHandler on the client by sending one request message per call to the
 * PlasticServer stored at construction through its IInvokeMethod, and returning the value the
 * server writes into the matching response message. Workspace creation, deletion, listing and
 * share queries, as well as creation, deletion, relocation and listing of BELBENEX connections,
 * are single calls with no retry. ShareWorkspace and DeleteWorkspaceShare pick the message version
 * from the number of users and whether item ids are given before sending. The two metadata calls
 * retry once, at the highest version the server reports, when it rejects the version first sent.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Client;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client proxy for cloud workspace, share and BELBENEX connection calls. Most calls send the
    /// message at its default version. Share, share deletion and metadata calls choose or lower the
    /// version.
    /// </summary>
    public class CloudWorkspaceHandlerProxy : ICloudWorkspaceHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Both fields are readonly, so a proxy stays bound to one server and one invoker for its
        /// whole lifetime.
        /// </summary>
        public CloudWorkspaceHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        RepId ICloudWorkspaceHandler.CreateWorkspace(string name)
        {
            CreateCloudWorkspaceMessage requestMessage = new CreateCloudWorkspaceMessage();
            requestMessage.Name = name;

            CreateCloudWorkspaceResponseMessage responseMessage =
                new CreateCloudWorkspaceResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateCloudWorkspace, requestMessage, responseMessage);

            // The RepId of the new workspace comes only from the server's response.
            return responseMessage.RepId;
        }

        void ICloudWorkspaceHandler.DeleteWorkspace(RepId repId)
        {
            DeleteCloudWorkspaceMessage requestMessage = new DeleteCloudWorkspaceMessage();
            requestMessage.RepId = repId;

            VoidMessage responseMessage = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DeleteCloudWorkspace, requestMessage, responseMessage);
        }

        /// <summary>
        /// offset and count go to the server unchanged for paging; no range checks are made here.
        /// </summary>
        CloudWorkspaceList ICloudWorkspaceHandler.ListWorkspaces(
            ListCloudWorkspacesOptions options, int offset, int count)
        {
            ListWorkspacesMessage requestMessage = new ListWorkspacesMessage();
            requestMessage.Options = options;
            requestMessage.Offset = offset;
            requestMessage.Count = count;

            CloudWorkspaceListResponseMessage responseMessage =
                new CloudWorkspaceListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ListCloudWorkspaces, requestMessage, responseMessage);

            return responseMessage.CloudWorkspaceList;
        }

        void ICloudWorkspaceHandler.ShareWorkspace(
            RepId repId, string name, List<SEID> users, List<long> sharedItemIds)
        {
            ShareCloudWorkspaceMessage requestMessage = new ShareCloudWorkspaceMessage();
            // Version 2 is used whenever users does not hold exactly one entry, for example 3
            // users or 0 users; with exactly one user it is 0 when sharedItemIds is null or empty
            // and 1 when it has ids, for example one user with item [5] gives 1. users must not be
            // null, because Count is read.
            requestMessage.Version = (byte)(users.Count != 1 ? 2
                : (sharedItemIds == null || sharedItemIds.Count == 0 ? 0 : 1));
            requestMessage.RepId = repId;
            requestMessage.Name = name;
            requestMessage.Users = users;
            requestMessage.SharedItemIds = sharedItemIds;

            VoidMessage responseMessage = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ShareCloudWorkspace, requestMessage, responseMessage);
        }

        void ICloudWorkspaceHandler.DeleteWorkspaceShare(
            RepId repId, List<SEID> users, List<long> sharedItemIds)
        {
            DeleteWorkspaceShareMessage requestMessage = new DeleteWorkspaceShareMessage();
            requestMessage.RepId = repId;
            requestMessage.Users = users;
            requestMessage.SharedItemIds = sharedItemIds;

            // Only one user with no item ids lowers the request to version 0; every other
            // combination keeps the message's default version, and a null users list throws when
            // Count is read.
            if (users.Count == 1 && (sharedItemIds == null || sharedItemIds.Count == 0))
                requestMessage.Version = 0;

            VoidMessage responseMessage = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DeleteCloudWorkspaceShare, requestMessage, responseMessage);
        }

        List<WorkspaceShareInfo> ICloudWorkspaceHandler.GetWorkspaceSharesForCallingUser()
        {
            // The request has no fields, so the server decides which user's shares to return.
            VoidMessage requestMessage = new VoidMessage();

            WorkspaceShareListResponseMessage responseMessage =
                new WorkspaceShareListResponseMessage();

            mInvokeMethod.Invoke(mServer,
                PlasticMethods.GetCloudWorkspaceShares, requestMessage, responseMessage);

            return responseMessage.WorkspaceShares;
        }

        WorkspaceShareInfo ICloudWorkspaceHandler.GetWorkspaceShareForCallingUser(RepId repId)
        {
            GetWorkspaceShareMessage requestMessage = new GetWorkspaceShareMessage();
            requestMessage.RepId = repId;

            WorkspaceShareResponseMessage responseMessage = new WorkspaceShareResponseMessage();

            // The share returned is the one the server writes into WorkspaceShareResponseMessage
            // for repId.
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetCloudWorkspaceShare, requestMessage, responseMessage);

            return responseMessage.WorkspaceShare;
        }

        System.Guid ICloudWorkspaceHandler.CreateBelbenexConnection(
            RepId repId, string name, string path,
            string targetServer, RepId targetRepId, int targetId,
            BelbenexConnectionTargetType targetType)
        {
            CreateBelbenexConnectionMessage requestMessage = new CreateBelbenexConnectionMessage();
            requestMessage.RepId = repId;
            requestMessage.Name = name;
            requestMessage.Path = path;
            requestMessage.TargetServer = targetServer;
            requestMessage.TargetRepId = targetRepId;
            requestMessage.TargetId = targetId;
            requestMessage.TargetType = targetType;

            GuidMessage responseMessage = new GuidMessage();

            // The Guid returned identifies the new connection and is the id that
            // DeleteBelbenexConnection, UpdateBelbenexConnectionLocation and the metadata calls
            // take.
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateBelbenexConnection, requestMessage, responseMessage);

            return responseMessage.Guid;
        }

        void ICloudWorkspaceHandler.DeleteBelbenexConnection(RepId repId, System.Guid id)
        {
            DeleteBelbenexConnectionMessage requestMessage = new DeleteBelbenexConnectionMessage();
            requestMessage.RepId = repId;
            requestMessage.Id = id;

            VoidMessage responseMessage = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DeleteBelbenexConnection, requestMessage, responseMessage);
        }

        /// <summary>
        /// Only name and path are sent with the id; the target fields given at creation are not
        /// part of this message.
        /// </summary>
        void ICloudWorkspaceHandler.UpdateBelbenexConnectionLocation(
            RepId repId, System.Guid id, string name, string path)
        {
            UpdateBelbenexConnectionLocationMessage requestMessage =
                new UpdateBelbenexConnectionLocationMessage();
            requestMessage.RepId = repId;
            requestMessage.Id = id;
            requestMessage.Name = name;
            requestMessage.Path = path;

            VoidMessage responseMessage = new VoidMessage();

            mInvokeMethod.Invoke(mServer,
                PlasticMethods.UpdateBelbenexConnectionLocation, requestMessage, responseMessage);
        }

        /// <summary>
        /// The list is read from BelbenexConnectionListResponseMessage after the call, one entry
        /// per connection the server reports for repId.
        /// </summary>
        List<BelbenexConnectionInfo> ICloudWorkspaceHandler.GetBelbenexConnections(RepId repId)
        {
            GetBelbenexConnectionsMessage requestMessage = new GetBelbenexConnectionsMessage();
            requestMessage.RepId = repId;

            BelbenexConnectionListResponseMessage responseMessage =
                new BelbenexConnectionListResponseMessage();

            mInvokeMethod.Invoke(mServer,
                PlasticMethods.GetBelbenexConnections, requestMessage, responseMessage);

            return responseMessage.BelbenexConnections;
        }

        BelbenexConnectionMetadata ICloudWorkspaceHandler.GetBelbenexConnectionMetadata(
            RepId repId, System.Guid connectionId)
        {
            GetBelbenexConnectionMetadataMessage requestMessage = new
                GetBelbenexConnectionMetadataMessage();
            requestMessage.RepId = repId;
            requestMessage.ConnectionId = connectionId;

            // The first send uses the message's default version; a version rejection is retried
            // once below, and other exceptions propagate.
            try
            {
                GetBelbenexConnectionMetadataResponseMessage responseMessage =
                    new GetBelbenexConnectionMetadataResponseMessage();

                mInvokeMethod.Invoke(mServer,
                    PlasticMethods.GetBelbenexConnectionMetadata, requestMessage, responseMessage);

                return responseMessage.Metadata;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                // The retry uses the version the server reports; for example, if the first send
                // used version 3 and the server reports 2, the second send uses 2. A second
                // failure is not caught.
                requestMessage.Version = ex.MaxVersionSupported;

                // A new response object keeps anything the failed call may have written out of the
                // retry.
                GetBelbenexConnectionMetadataResponseMessage responseMessage =
                    new GetBelbenexConnectionMetadataResponseMessage();

                mInvokeMethod.Invoke(mServer,
                    PlasticMethods.GetBelbenexConnectionMetadata, requestMessage, responseMessage);

                return responseMessage.Metadata;
            }
        }

        int ICloudWorkspaceHandler.UpdateBelbenexConnectionMetadata(
            RepId repId, System.Guid connectionId, BelbenexConnectionMetadata trees)
        {
            UpdateBelbenexConnectionMetadataMessage requestMessage =
                new UpdateBelbenexConnectionMetadataMessage();
            requestMessage.RepId = repId;
            requestMessage.ConnectionId = connectionId;
            // trees is sent as the whole metadata object for the connection.
            requestMessage.Metadata = trees;

            try
            {
                SaveBelbenexConnectionMetadataResponseMessage responseMessage =
                    new SaveBelbenexConnectionMetadataResponseMessage();

                mInvokeMethod.Invoke(mServer,
                    PlasticMethods.UpdateBelbenexConnectionMetadata, requestMessage, responseMessage);

                // The int returned is the Id field of the save response.
                return responseMessage.Id;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                // Same single retry at the server's highest version as in
                // GetBelbenexConnectionMetadata, reusing the request with RepId, ConnectionId and
                // Metadata already set.
                requestMessage.Version = ex.MaxVersionSupported;

                SaveBelbenexConnectionMetadataResponseMessage responseMessage =
                    new SaveBelbenexConnectionMetadataResponseMessage();

                mInvokeMethod.Invoke(mServer,
                    PlasticMethods.UpdateBelbenexConnectionMetadata, requestMessage, responseMessage);

                return responseMessage.Id;
            }
        }

        /// <summary>
        /// Exposes the invoker given at construction to code holding the proxy as
        /// IPlasticProtocolProxy.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        readonly PlasticServer mServer;
        readonly IInvokeMethod mInvokeMethod;
    }
}
