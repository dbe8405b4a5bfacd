/*
 * Implements ISubscriptionHandler by sending each call to a Plastic server as a protocol message.
 * Every method fills a request message with its arguments and creates an empty response message.
 * It passes both, with a PlasticMethods id and the stored server, to the shared IInvokeMethod,
 * then returns a field of the response once Invoke returns. Nothing here catches exceptions, so
 * whatever Invoke throws reaches the caller. The interface members are implemented explicitly, so
 * they can be called only through an ISubscriptionHandler reference.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public class SubscriptionHandlerProxy : ISubscriptionHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Both values are stored unchanged and reused for every call; nothing here checks them for
        /// null.
        /// </summary>
        public SubscriptionHandlerProxy(
            PlasticServer server,
            IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        #region ISubscriptionHandler Members

        /// <summary>
        /// The repository-level calls (create, get and update) all read their answer from a
        /// RepositorySubscriptionInfoResponseMessage; get sends no subscription type.
        /// </summary>
        SubscriptionInfo ISubscriptionHandler.CreateSubscription(
            RepId repId, SubscriptionType type, SEID user)
        {
            var invokeParams = new CreateSubscriptionMessage();
            invokeParams.RepId = repId;
            invokeParams.Type = type;
            invokeParams.User = user;

            var invokeResult = new RepositorySubscriptionInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateRepositorySubscription,
                invokeParams, invokeResult);

            // Returns whatever the response holds once Invoke returns; it is not checked for null
            // here.
            return invokeResult.SubscriptionInfo;
        }

        SubscriptionInfo ISubscriptionHandler.GetSubscription(
            RepId repId, SEID user)
        {
            var invokeParams = new GetSubscriptionMessage();
            invokeParams.RepId = repId;
            invokeParams.User = user;

            var invokeResult = new RepositorySubscriptionInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetRepositorySubscription,
                invokeParams, invokeResult);

            return invokeResult.SubscriptionInfo;
        }

        SubscriptionInfo ISubscriptionHandler.UpdateSubscription(
            RepId repId, SubscriptionType type, SEID user)
        {
            var invokeParams = new UpdateSubscriptionMessage();
            invokeParams.RepId = repId;
            invokeParams.Type = type;
            invokeParams.User = user;

            var invokeResult = new RepositorySubscriptionInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.UpdateRepositorySubscription,
                invokeParams, invokeResult);

            return invokeResult.SubscriptionInfo;
        }

        /// <summary>
        /// Object-level calls go out under the review-subscription method ids whatever ObjectType
        /// is passed; the type and id are sent unchanged.
        /// </summary>
        ObjectSubscriptionInfo ISubscriptionHandler.GetObjectSubscription(
            RepId repId, ObjectType objectType, long objectId, SEID user)
        {
            var invokeParams = new GetObjectSubscriptionMessage();
            invokeParams.RepId = repId;
            invokeParams.ObjectType = objectType;
            invokeParams.ObjectId = objectId;
            invokeParams.User = user;

            var invokeResult = new ObjectSubscriptionInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetReviewSubscription,
                invokeParams, invokeResult);

            return invokeResult.ObjectSubscriptionInfo;
        }

        /// <summary>
        /// Unlike the other object calls, this one sends no user, and it returns the list held by
        /// the response message.
        /// </summary>
        List<ObjectSubscriptionInfo> ISubscriptionHandler.GetObjectSubscriptions(
            RepId repId,
            ObjectType objectType,
            long objectId)
        {
            var invokeParams = new GetAllObjectSubscriptionsMessage();
            invokeParams.RepId = repId;
            invokeParams.ObjectType = objectType;
            invokeParams.ObjectId = objectId;

            var invokeResult = new ObjectSubscriptionInfoListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetAllReviewSubscriptions,
                invokeParams, invokeResult);

            return invokeResult.ObjectSubscriptionInfoList;
        }

        /// <summary>
        /// Create and update send the same five fields and differ only in the request message type
        /// and the method id.
        /// </summary>
        ObjectSubscriptionInfo ISubscriptionHandler.CreateObjectSubscription(
            RepId repId, ObjectType objectType, long objectId,
            ObjectSubscriptionReason reason, SEID user)
        {
            var invokeParams = new CreateObjectSubscriptionMessage();
            invokeParams.RepId = repId;
            invokeParams.ObjectType = objectType;
            invokeParams.ObjectId = objectId;
            invokeParams.Reason = reason;
            invokeParams.User = user;

            var invokeResult = new ObjectSubscriptionInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateReviewSubscription,
                invokeParams, invokeResult);

            return invokeResult.ObjectSubscriptionInfo;
        }

        ObjectSubscriptionInfo ISubscriptionHandler.UpdateObjectSubscription(
            RepId repId, ObjectType objectType, long objectId,
            ObjectSubscriptionReason reason, SEID user)
        {
            var invokeParams = new UpdateObjectSubscriptionMessage();
            invokeParams.RepId = repId;
            invokeParams.ObjectType = objectType;
            invokeParams.ObjectId = objectId;
            invokeParams.Reason = reason;
            invokeParams.User = user;

            var invokeResult = new ObjectSubscriptionInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.UpdateReviewSubscription,
                invokeParams, invokeResult);

            return invokeResult.ObjectSubscriptionInfo;
        }

        #endregion

        #region IPlasticProtocolProxy Members

        /// <summary>
        /// Exposes the invoker given to the constructor, so code holding the proxy as
        /// IPlasticProtocolProxy can reach it.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        #endregion

        /// <summary>
        /// Readonly, so the target server and the invoker stay fixed for the proxy's lifetime.
        /// </summary>
        readonly PlasticServer mServer;
        readonly IInvokeMethod mInvokeMethod;
    }
}
