/*
 * Serves the subscription calls of the protocol on the server side, claiming the block of methods
 * from CreateRepositorySubscription to UpdateReviewSubscription. For each call it deserializes the
 * request message from the reader, notifies that reading is finished, forwards the request to the
 * server subscription handler and wraps the result in a response message. Repository-level calls
 * pass a repository id and, on create and update, a subscription type. Review calls pass an object
 * type and id, plus a reason on create and update. Organization, user and machine name never come
 * from the request; they are taken from the current call context.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    internal class SubscriptionHandlerStub : IStub
    {
        /// <summary>
        /// The handler and the organization lookup are kept for every call. The method range set
        /// here is what FindStub in StubList tests through Handles.
        /// </summary>
        internal SubscriptionHandlerStub(
            IServerSubscriptionHandler handler, IGetOrganizationId getOrganizationId)
        {
            mSubscriptionHandler = handler;
            mGetOrganizationId = getOrganizationId;
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.CreateRepositorySubscription;
            mMethodRange.End = PlasticMethods.UpdateReviewSubscription;
        }

        bool IStub.Handles(PlasticMethods method)
        {
            // MethodRange decides membership from the two bounds set in the constructor, so a
            // method value between them that the switch below does not list is still claimed by
            // this stub.
            return mMethodRange.Contains(method);
        }

        INetworkMessage IStub.ProcessMessage(
            PlasticMethods method, PlasticBinaryReader reader, IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.CreateRepositorySubscription:
                    return CreateRepositorySubscription(reader, finished);
                case PlasticMethods.GetRepositorySubscription:
                    return GetRepositorySubscription(reader, finished);
                case PlasticMethods.UpdateRepositorySubscription:
                    return UpdateRepositorySubscription(reader, finished);
                case PlasticMethods.GetReviewSubscription:
                    return GetReviewSubscription(reader, finished);
                case PlasticMethods.GetAllReviewSubscriptions:
                    return GetAllReviewSubscriptions(reader, finished);
                case PlasticMethods.CreateReviewSubscription:
                    return CreateReviewSubscription(reader, finished);
                case PlasticMethods.UpdateReviewSubscription:
                    return UpdateReviewSubscription(reader, finished);
            }

            // Reached for a method inside the range that has no case above; the caller then gets
            // null instead of a response message.
            return null;
        }

        INetworkMessage CreateRepositorySubscription(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateSubscriptionMessage message = new CreateSubscriptionMessage();

            // Deserialize consumes the request before Notify is called, and the handler call that
            // follows reads nothing more from the reader.
            message.Deserialize(reader);
            finished.Notify();

            // mGetOrganizationId turns the organization name from the call context into an id, and
            // the user and machine name come from the same context, so the message itself supplies
            // only the repository id and the subscription type.
            SubscriptionInfo subscriptionInfo = mSubscriptionHandler.CreateSubscription(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.Type,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            RepositorySubscriptionInfoResponseMessage responseMessage =
                new RepositorySubscriptionInfoResponseMessage();
            responseMessage.SubscriptionInfo = subscriptionInfo;
            return responseMessage;
        }

        INetworkMessage GetRepositorySubscription(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetSubscriptionMessage message = new GetSubscriptionMessage();

            message.Deserialize(reader);
            finished.Notify();

            // Unlike create and update, the get request carries no subscription type, only the
            // repository id.
            SubscriptionInfo subscriptionInfo = mSubscriptionHandler.GetSubscription(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            RepositorySubscriptionInfoResponseMessage responseMessage =
                new RepositorySubscriptionInfoResponseMessage();
            // Whatever the handler returns, including null, goes into the response unchanged; this
            // stub adds no checks of its own.
            responseMessage.SubscriptionInfo = subscriptionInfo;
            return responseMessage;
        }

        INetworkMessage UpdateRepositorySubscription(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UpdateSubscriptionMessage message = new UpdateSubscriptionMessage();

            message.Deserialize(reader);
            finished.Notify();

            // Update sends the same fields as create, repository id and type, and returns the
            // resulting subscription info.
            SubscriptionInfo subscriptionInfo = mSubscriptionHandler.UpdateSubscription(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.Type,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            RepositorySubscriptionInfoResponseMessage responseMessage =
                new RepositorySubscriptionInfoResponseMessage();
            responseMessage.SubscriptionInfo = subscriptionInfo;
            return responseMessage;
        }

        INetworkMessage GetReviewSubscription(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetObjectSubscriptionMessage message = new GetObjectSubscriptionMessage();

            message.Deserialize(reader);
            finished.Notify();

            // Review subscriptions are addressed by object type and object id inside the
            // repository rather than by a subscription type.
            ObjectSubscriptionInfo objectSubscriptionInfo =
                mSubscriptionHandler.GetObjectSubscription(
                    mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                    message.RepId,
                    message.ObjectType,
                    message.ObjectId,
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            ObjectSubscriptionInfoResponseMessage responseMessage =
                new ObjectSubscriptionInfoResponseMessage();
            responseMessage.ObjectSubscriptionInfo = objectSubscriptionInfo;
            return responseMessage;
        }

        INetworkMessage GetAllReviewSubscriptions(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAllObjectSubscriptionsMessage message = new GetAllObjectSubscriptionsMessage();

            message.Deserialize(reader);
            finished.Notify();

            // Takes the same identifying fields as the single-object get but returns a list, which
            // is sent back in a list response message.
            List<ObjectSubscriptionInfo> objectSubscriptionInfoList =
                mSubscriptionHandler.GetObjectSubscriptions(
                    mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                    message.RepId,
                    message.ObjectType,
                    message.ObjectId,
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            ObjectSubscriptionInfoListResponseMessage responseMessage =
                new ObjectSubscriptionInfoListResponseMessage();
            responseMessage.ObjectSubscriptionInfoList = objectSubscriptionInfoList;
            return responseMessage;
        }

        INetworkMessage CreateReviewSubscription(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateObjectSubscriptionMessage message = new CreateObjectSubscriptionMessage();

            message.Deserialize(reader);
            finished.Notify();

            // Create and update both pass the request's reason to the handler along with the
            // object address; the two methods differ only in which handler call they make.
            ObjectSubscriptionInfo objectSubscriptionInfo =
                mSubscriptionHandler.CreateObjectSubscription(
                    mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                    message.RepId,
                    message.ObjectType,
                    message.ObjectId,
                    message.Reason,
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            ObjectSubscriptionInfoResponseMessage responseMessage =
                new ObjectSubscriptionInfoResponseMessage();
            responseMessage.ObjectSubscriptionInfo = objectSubscriptionInfo;
            return responseMessage;
        }

        INetworkMessage UpdateReviewSubscription(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UpdateObjectSubscriptionMessage message = new UpdateObjectSubscriptionMessage();

            message.Deserialize(reader);
            finished.Notify();

            ObjectSubscriptionInfo objectSubscriptionInfo =
                mSubscriptionHandler.UpdateObjectSubscription(
                    mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                    message.RepId,
                    message.ObjectType,
                    message.ObjectId,
                    message.Reason,
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            ObjectSubscriptionInfoResponseMessage responseMessage =
                new ObjectSubscriptionInfoResponseMessage();
            responseMessage.ObjectSubscriptionInfo = objectSubscriptionInfo;
            return responseMessage;
        }

        /// <summary>
        /// Set once in the constructor and shared by every call this stub serves.
        /// </summary>
        readonly IServerSubscriptionHandler mSubscriptionHandler;
        readonly MethodRange mMethodRange;
        readonly IGetOrganizationId mGetOrganizationId;
    }
}
