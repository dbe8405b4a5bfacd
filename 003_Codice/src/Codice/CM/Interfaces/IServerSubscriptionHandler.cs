/*
 * Declares server operations for subscriptions at two levels: repository-level ones addressed by
 * RepId with a SubscriptionType, and object-level ones addressed by ObjectType and long objectId
 * with an ObjectSubscriptionReason. It mirrors ISubscriptionHandler with orgId added first and
 * clientMachine last, and none of its calls takes a trId.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IServerSubscriptionHandler
    {
        SubscriptionInfo CreateSubscription(
            uint orgId,
            RepId repId,
            SubscriptionType type,
            SEID user,
            string clientMachine);

        SubscriptionInfo GetSubscription(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine);

        SubscriptionInfo UpdateSubscription(
            uint orgId,
            RepId repId,
            SubscriptionType type,
            SEID user,
            string clientMachine);

        ObjectSubscriptionInfo GetObjectSubscription(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Returns a list for one object, where GetObjectSubscription returns a single
        /// ObjectSubscriptionInfo for the same arguments.
        /// </summary>
        List<ObjectSubscriptionInfo> GetObjectSubscriptions(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Create and update take identical arguments, including reason.
        /// </summary>
        ObjectSubscriptionInfo CreateObjectSubscription(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            ObjectSubscriptionReason reason,
            SEID user,
            string clientMachine);

        ObjectSubscriptionInfo UpdateObjectSubscription(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            ObjectSubscriptionReason reason,
            SEID user,
            string clientMachine);
    }
}
