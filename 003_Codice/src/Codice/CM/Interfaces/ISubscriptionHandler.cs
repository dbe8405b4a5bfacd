/*
 * Declares the same subscription operations as IServerSubscriptionHandler without orgId or
 * clientMachine, so calls here are scoped only by RepId and the SEID user.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface ISubscriptionHandler
    {
        SubscriptionInfo CreateSubscription(
            RepId repId,
            SubscriptionType type,
            SEID user);

        SubscriptionInfo GetSubscription(
            RepId repId,
            SEID user);

        SubscriptionInfo UpdateSubscription(
            RepId repId,
            SubscriptionType type,
            SEID user);

        ObjectSubscriptionInfo GetObjectSubscription(
            RepId repId,
            ObjectType objectType,
            long objectId,
            SEID user);

        /// <summary>
        /// Unlike every other method here and its server counterpart, takes no SEID user.
        /// </summary>
        List<ObjectSubscriptionInfo> GetObjectSubscriptions(
            RepId repId,
            ObjectType objectType,
            long objectId);

        /// <summary>
        /// Create and update take identical parameters; only the method chosen differs.
        /// </summary>
        ObjectSubscriptionInfo CreateObjectSubscription(
            RepId repId,
            ObjectType objectType,
            long objectId,
            ObjectSubscriptionReason reason,
            SEID user);

        ObjectSubscriptionInfo UpdateObjectSubscription(
            RepId repId,
            ObjectType objectType,
            long objectId,
            ObjectSubscriptionReason reason,
            SEID user);
    }
}
