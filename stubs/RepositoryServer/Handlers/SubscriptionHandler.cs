// STAND-IN: the repository server's SubscriptionHandler (IServerSubscriptionHandler) for the stand-in repository server
// (stubs/RepositoryServer). Members that no job calls yet throw NotSupportedException naming
// the method; an area implements a member in its own partial file and drops it here.
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Stubs.RepositoryServer
{
    partial class SubscriptionHandler : IServerSubscriptionHandler
    {
        public SubscriptionHandler(Store store)
        {
            mStore = store;
        }

        /// <summary>
        /// Creating, reading or updating a subscription throws here without touching mStore. The
        /// repository server's subscription handler would store the subscription and return it.
        /// </summary>
        public SubscriptionInfo CreateSubscription(
            uint orgId,
            RepId repId,
            SubscriptionType type,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("CreateSubscription");
        }

        public SubscriptionInfo GetSubscription(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetSubscription");
        }

        public SubscriptionInfo UpdateSubscription(
            uint orgId,
            RepId repId,
            SubscriptionType type,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("UpdateSubscription");
        }

        public ObjectSubscriptionInfo GetObjectSubscription(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetObjectSubscription");
        }

        public List<ObjectSubscriptionInfo> GetObjectSubscriptions(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetObjectSubscriptions");
        }

        public ObjectSubscriptionInfo CreateObjectSubscription(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            ObjectSubscriptionReason reason,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("CreateObjectSubscription");
        }

        public ObjectSubscriptionInfo UpdateObjectSubscription(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            ObjectSubscriptionReason reason,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("UpdateObjectSubscription");
        }

        readonly Store mStore;
    }
}
