/*
 * Serves the cloud workspace group of protocol calls on the server. It tells the dispatcher which
 * method codes it claims, and for each claimed call it reads the request from the binary stream,
 * runs the matching operation on an injected handler, and returns the reply message.
 * ProcessMessage routes by method code to one static method per operation, passing along the
 * reader, the read-finished callback, the handler and the organization resolver held in readonly
 * fields. Each operation method uses the same order: deserialize the request, call
 * finished.Notify, then call the handler with the caller's organization id, user and machine taken
 * from CmCallContext.Current. The metadata read also agrees a reply version with the client and
 * checks hash algorithms for older versions.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.Utils;

using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Stub serving the Cloud Workspace server handler
    /// </summary>
    internal class CloudWorkspaceHandlerStub : IStub
    {
        /// <summary>
        /// Stores the handler and the organization resolver, which every call the stub processes
        /// shares, and builds the method range that Handles checks.
        /// </summary>
        internal CloudWorkspaceHandlerStub(
            IServerCloudWorkspaceHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mCloudWorkspaceHandler = handler;
            mGetOrganizationId = getOrganizationId;

            // The claimed set is the range bounded by CreateCloudWorkspace and
            // DeleteCloudWorkspaceShare. It therefore follows the numeric order of PlasticMethods,
            // not the cases in ProcessMessage, so a method added to this stub must be checked for
            // where its value falls relative to these bounds.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.CreateCloudWorkspace;
            mMethodRange.End = PlasticMethods.DeleteCloudWorkspaceShare;
        }

        /// <summary>
        /// Answers purely from the range built in the constructor; no per-method table is
        /// consulted.
        /// </summary>
        bool IStub.Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Dispatches on the method code, and each case hands the shared fields to a static method,
        /// so the per-call logic keeps no state of its own.
        /// </summary>
        INetworkMessage IStub.ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.CreateCloudWorkspace:
                    {
                        return CreateCloudWorkspace(
                            reader, finished, mCloudWorkspaceHandler, mGetOrganizationId);
                    }

                case PlasticMethods.DeleteCloudWorkspace:
                    {
                        return DeleteCloudWorkspace(
                            reader, finished, mCloudWorkspaceHandler, mGetOrganizationId);
                    }

                case PlasticMethods.ListCloudWorkspaces:
                    {
                        return ListCloudWorkspaces(
                            reader, finished, mCloudWorkspaceHandler, mGetOrganizationId);
                    }
                               
                case PlasticMethods.GetCloudWorkspaceShares:
                    {
                        return GetCloudWorkspaceShares(
                            reader, finished, mCloudWorkspaceHandler, mGetOrganizationId);
                    }

                case PlasticMethods.GetCloudWorkspaceShare:
                    {
                        return GetCloudWorkspaceShare(
                            reader, finished, mCloudWorkspaceHandler, mGetOrganizationId);
                    }

                case PlasticMethods.ShareCloudWorkspace:
                    {
                        return ShareCloudWorkspace(
                            reader, finished, mCloudWorkspaceHandler, mGetOrganizationId);
                    }

                case PlasticMethods.DeleteCloudWorkspaceShare:
                    {
                        return DeleteCloudWorkspaceShare(
                            reader, finished, mCloudWorkspaceHandler, mGetOrganizationId);
                    }
                    
                case PlasticMethods.CreateBelbenexConnection:
                    {
                        return CreateBelbenexConnection(
                            reader, finished, mCloudWorkspaceHandler, mGetOrganizationId);
                    }

                case PlasticMethods.DeleteBelbenexConnection:
                    {
                        return DeleteBelbenexConnection(
                            reader, finished, mCloudWorkspaceHandler, mGetOrganizationId);
                    }

                case PlasticMethods.UpdateBelbenexConnectionLocation:
                    {
                        return UpdateBelbenexConnectionLocation(
                            reader, finished, mCloudWorkspaceHandler, mGetOrganizationId);
                    }

                case PlasticMethods.GetBelbenexConnections:
                    {
                        return GetBelbenexConnections(
                            reader, finished, mCloudWorkspaceHandler, mGetOrganizationId);
                    }

                case PlasticMethods.GetBelbenexConnectionMetadata:
                    {
                        return GetBelbenexConnectionMetadata(
                            reader, finished, mCloudWorkspaceHandler, mGetOrganizationId);
                    }

                case PlasticMethods.UpdateBelbenexConnectionMetadata:
                    {
                        return UpdateBelbenexConnectionMetadata(
                            reader, finished, mCloudWorkspaceHandler, mGetOrganizationId);
                    }

                // A method code with no case yields null instead of a reply or an exception.
                default:
                    {
                        return null;
                    }
            }
        }

        /// <summary>
        /// Creates a workspace named by the request and replies with the RepId the handler returns.
        /// Besides the user and machine name, it also passes the author and the current transaction
        /// from the call context.
        /// </summary>
        static INetworkMessage CreateCloudWorkspace(
            PlasticBinaryReader reader,
            IStubReadFinished finished,
            IServerCloudWorkspaceHandler cloudWorkspaceHandler,
            IGetOrganizationId getOrganizationId)
        {
            var requestMessage = new CreateCloudWorkspaceMessage();
            // The request is read completely from the stream before Notify is called; every
            // operation method here keeps this deserialize-first order.
            requestMessage.Deserialize(reader);

            // Signals that reading is finished before the handler does its work. In each method
            // here Notify is called once, after Deserialize and before any handler call.
            finished.Notify();

            var responseMessage = new CreateCloudWorkspaceResponseMessage();

            // The injected resolver turns the organization from the call context into an id, and
            // every handler call in this stub takes that id as its first argument.
            responseMessage.RepId = cloudWorkspaceHandler.CreateWorkspace(
                getOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMessage.Name,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return responseMessage;
        }

        /// <summary>
        /// Deletes the workspace identified by RepId and replies with an empty VoidMessage; no
        /// author or transaction is passed.
        /// </summary>
        static INetworkMessage DeleteCloudWorkspace(
            PlasticBinaryReader reader,
            IStubReadFinished finished,
            IServerCloudWorkspaceHandler cloudWorkspaceHandler,
            IGetOrganizationId getOrganizationId)
        {
            var requestMessage = new DeleteCloudWorkspaceMessage();
            requestMessage.Deserialize(reader);

            finished.Notify();

            // The reply is built before the handler call, so if DeleteWorkspace throws, it is
            // simply never returned.
            var responseMessage = new VoidMessage();

            cloudWorkspaceHandler.DeleteWorkspace(
                getOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMessage.RepId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return responseMessage;
        }

        /// <summary>
        /// Lists workspaces one page at a time. Offset and Count come straight from the request and
        /// are passed unchanged together with Options, so any bounds on them are left to the
        /// handler.
        /// </summary>
        static INetworkMessage ListCloudWorkspaces(
            PlasticBinaryReader reader,
            IStubReadFinished finished,
            IServerCloudWorkspaceHandler cloudWorkspaceHandler,
            IGetOrganizationId getOrganizationId)
        {
            var requestMessage = new ListWorkspacesMessage();
            requestMessage.Deserialize(reader);

            finished.Notify();

            var responseMessage = new CloudWorkspaceListResponseMessage();

            responseMessage.CloudWorkspaceList = cloudWorkspaceHandler.ListWorkspaces(
                getOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMessage.Options,
                requestMessage.Offset,
                requestMessage.Count,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return responseMessage;
        }

        /// <summary>
        /// Shares workspace RepId with the given users and shared item ids under the current
        /// transaction. The handler returns nothing to forward, so the reply is an empty message.
        /// </summary>
        static INetworkMessage ShareCloudWorkspace(
            PlasticBinaryReader reader,
            IStubReadFinished finished,
            IServerCloudWorkspaceHandler cloudWorkspaceHandler,
            IGetOrganizationId getOrganizationId)
        {
            var requestMessage = new ShareCloudWorkspaceMessage();
            requestMessage.Deserialize(reader);

            finished.Notify();

            cloudWorkspaceHandler.ShareWorkspace(
                getOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMessage.RepId,
                requestMessage.Name,
                requestMessage.Users,
                requestMessage.SharedItemIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Removes the sharing of workspace RepId for the listed users and item ids under the
        /// current transaction, and replies with an empty message.
        /// </summary>
        static INetworkMessage DeleteCloudWorkspaceShare(
            PlasticBinaryReader reader,
            IStubReadFinished finished,
            IServerCloudWorkspaceHandler cloudWorkspaceHandler,
            IGetOrganizationId getOrganizationId)
        {
            var requestMessage = new DeleteWorkspaceShareMessage();
            requestMessage.Deserialize(reader);

            finished.Notify();

            cloudWorkspaceHandler.DeleteWorkspaceShare(
                getOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMessage.RepId,
                requestMessage.Users,
                requestMessage.SharedItemIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }
        
        /// <summary>
        /// Returns the shares visible to the calling user, who is identified only by the user and
        /// machine taken from the call context.
        /// </summary>
        static INetworkMessage GetCloudWorkspaceShares(
            PlasticBinaryReader reader,
            IStubReadFinished finished,
            IServerCloudWorkspaceHandler cloudWorkspaceHandler,
            IGetOrganizationId getOrganizationId)
        {
            // The request has no payload of its own, but it is still read as a VoidMessage so this
            // method keeps the same read-then-Notify order as the others.
            var requestMessage = new VoidMessage();
            requestMessage.Deserialize(reader);

            finished.Notify();

            var responseMessage = new WorkspaceShareListResponseMessage();

            responseMessage.WorkspaceShares = cloudWorkspaceHandler.GetWorkspaceSharesForCallingUser(
                getOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return responseMessage;
        }

        /// <summary>
        /// Fetches the single share of workspace RepId as the calling user sees it, and wraps it in
        /// a share reply.
        /// </summary>
        static INetworkMessage GetCloudWorkspaceShare(
            PlasticBinaryReader reader,
            IStubReadFinished finished,
            IServerCloudWorkspaceHandler cloudWorkspaceHandler,
            IGetOrganizationId getOrganizationId)
        {
            var requestMessage = new GetWorkspaceShareMessage();
            requestMessage.Deserialize(reader);

            finished.Notify();

            var responseMessage = new WorkspaceShareResponseMessage();

            responseMessage.WorkspaceShare = cloudWorkspaceHandler.GetWorkspaceShareForCallingUser(
                getOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMessage.RepId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return responseMessage;
        }

        /// <summary>
        /// Creates a Belbenex connection in workspace RepId from the request's name, path, target
        /// server, target repository, target id and target type, and replies with the Guid the
        /// handler assigns. Like workspace creation, it also passes the author and the current
        /// transaction.
        /// </summary>
        static INetworkMessage CreateBelbenexConnection(
            PlasticBinaryReader reader,
            IStubReadFinished finished,
            IServerCloudWorkspaceHandler cloudWorkspaceHandler,
            IGetOrganizationId getOrganizationId)
        {
            var requestMessage = new CreateBelbenexConnectionMessage();
            requestMessage.Deserialize(reader);

            finished.Notify();

            var responseMessage = new GuidMessage();

            responseMessage.Guid = cloudWorkspaceHandler.CreateBelbenexConnection(
                getOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMessage.RepId,
                requestMessage.Name,
                requestMessage.Path,
                requestMessage.TargetServer,
                requestMessage.TargetRepId,
                requestMessage.TargetId,
                requestMessage.TargetType,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return responseMessage;
        }

        /// <summary>
        /// Deletes the Belbenex connection with the request's Id in workspace RepId and replies
        /// with an empty message; no transaction is passed.
        /// </summary>
        static INetworkMessage DeleteBelbenexConnection(
            PlasticBinaryReader reader,
            IStubReadFinished finished,
            IServerCloudWorkspaceHandler cloudWorkspaceHandler,
            IGetOrganizationId getOrganizationId)
        {
            var requestMessage = new DeleteBelbenexConnectionMessage();
            requestMessage.Deserialize(reader);

            finished.Notify();

            cloudWorkspaceHandler.DeleteBelbenexConnection(
                getOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMessage.RepId,
                requestMessage.Id,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Changes only the Name and Path of an existing connection identified by RepId and Id; the
        /// target fields are not part of this request.
        /// </summary>
        static INetworkMessage UpdateBelbenexConnectionLocation(
            PlasticBinaryReader reader,
            IStubReadFinished finished,
            IServerCloudWorkspaceHandler cloudWorkspaceHandler,
            IGetOrganizationId getOrganizationId)
        {
            var requestMessage = new UpdateBelbenexConnectionLocationMessage();
            requestMessage.Deserialize(reader);

            finished.Notify();

            cloudWorkspaceHandler.UpdateBelbenexConnectionLocation(
                getOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMessage.RepId,
                requestMessage.Id,
                requestMessage.Name,
                requestMessage.Path,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Lists the Belbenex connections of workspace RepId and wraps them in a list reply.
        /// </summary>
        static INetworkMessage GetBelbenexConnections(
            PlasticBinaryReader reader,
            IStubReadFinished finished,
            IServerCloudWorkspaceHandler cloudWorkspaceHandler,
            IGetOrganizationId getOrganizationId)
        {
            var requestMessage = new GetBelbenexConnectionsMessage();
            requestMessage.Deserialize(reader);

            finished.Notify();

            var responseMessage = new BelbenexConnectionListResponseMessage();

            responseMessage.BelbenexConnections = cloudWorkspaceHandler.GetBelbenexConnections(
                getOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMessage.RepId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return responseMessage;
        }

        /// <summary>
        /// Returns a connection's metadata in a reply whose format version is agreed with the
        /// client. It then checks the hashes in that metadata against what the agreed version can
        /// carry.
        /// </summary>
        static INetworkMessage GetBelbenexConnectionMetadata(
            PlasticBinaryReader reader,
            IStubReadFinished finished,
            IServerCloudWorkspaceHandler cloudWorkspaceHandler,
            IGetOrganizationId getOrganizationId)
        {
            var requestMessage = new GetBelbenexConnectionMetadataMessage();
            requestMessage.Deserialize(reader);

            finished.Notify();

            var responseMessage = new GetBelbenexConnectionMetadataResponseMessage();

            // The reply starts at its own default version and is lowered to the client's
            // MaxResponseVersion when that is smaller, so an older client gets a format it can
            // read. For example, a client limit of 2 gives Version 2 whenever the default is 2 or
            // more, while a larger limit leaves the default in place.
            responseMessage.Version = System.Math.Min(
                responseMessage.Version, requestMessage.MaxResponseVersion);

            // The version is fixed before the metadata is fetched, so the hash check below runs on
            // a reply that is already filled.
            responseMessage.Metadata = cloudWorkspaceHandler.GetBelbenexConnectionMetadata(
                getOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMessage.RepId,
                requestMessage.ConnectionId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            // From version 4 on, no hash check is done here.
            if (responseMessage.Version < 4)
            {
                // Version 3 allows Xxhash128 and any lower version allows Sha1. For example, a
                // client limited to 2 has its reply checked against Sha1.
                HashAlgorithmType supportedHash = responseMessage.Version >= 3
                    ? HashAlgorithmType.Xxhash128
                    : HashAlgorithmType.Sha1;

                // Checks the metadata already placed in the reply for hashes other than the
                // supported one before the reply is returned.
                CheckHashesInResponse.AssertNoUnsupportedHash(responseMessage, supportedHash);
            }

            return responseMessage;
        }

        /// <summary>
        /// Saves new metadata for a connection under the current transaction and replies with the
        /// Id the handler returns.
        /// </summary>
        static INetworkMessage UpdateBelbenexConnectionMetadata(
            PlasticBinaryReader reader,
            IStubReadFinished finished,
            IServerCloudWorkspaceHandler cloudWorkspaceHandler,
            IGetOrganizationId getOrganizationId)
        {
            var requestMessage = new UpdateBelbenexConnectionMetadataMessage();
            requestMessage.Deserialize(reader);

            finished.Notify();

            var responseMessage = new SaveBelbenexConnectionMetadataResponseMessage();

            responseMessage.Id = cloudWorkspaceHandler.UpdateBelbenexConnectionMetadata(
                getOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMessage.RepId,
                requestMessage.ConnectionId,
                requestMessage.Metadata,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return responseMessage;
        }

        /// <summary>
        /// Set once in the constructor and shared by every call this stub instance processes.
        /// </summary>
        private readonly IServerCloudWorkspaceHandler mCloudWorkspaceHandler;
        private readonly IGetOrganizationId mGetOrganizationId;
        /// <summary>
        /// Bounds of the method codes this stub claims; only Handles reads it.
        /// </summary>
        private readonly MethodRange mMethodRange;
    }
}
