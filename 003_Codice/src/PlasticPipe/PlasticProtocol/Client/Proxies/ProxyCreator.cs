/*
 * Factory that maps a handler interface to the proxy class implementing it and builds an instance
 * bound to a server and an invoker. The static constructor fills the map once before first use.
 * Create then looks up the requested interface and instantiates the matching proxy by reflection.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Interfaces;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public static class ProxyCreator
    {
        /// <summary>
        /// Returns null when T has no registered proxy, for example any interface not listed in the
        /// static constructor, so callers need a null check.
        /// </summary>
        public static T Create<T>(
            PlasticServer plasticServer, IInvokeMethod invokeMethod)
            where T : class
        {
            Type proxyType;
            if (!mProxyByHandlerInterface.TryGetValue(typeof(T), out proxyType))
                return null;

            // Activator looks for a proxy constructor taking a PlasticServer and an IInvokeMethod,
            // so each registered proxy needs a public constructor of that shape. The cast relies
            // on the proxy class implementing T.
            return (T)Activator.CreateInstance(proxyType, plasticServer, invokeMethod);
        }

        static ProxyCreator()
        {
            // Holds sixteen entries; Dictionary.Add throws on a duplicate key, so each interface
            // may be registered only once.
            mProxyByHandlerInterface = new Dictionary<Type, Type>();

            mProxyByHandlerInterface.Add(
                typeof(IRepositoryHandler), typeof(RepositoryHandlerProxy));

            mProxyByHandlerInterface.Add(
                typeof(IBranchHandler), typeof(BranchHandlerProxy));

            mProxyByHandlerInterface.Add(
                typeof(ITriggerHandler), typeof(TriggerHandlerProxy));

            mProxyByHandlerInterface.Add(
                typeof(ILinkHandler), typeof(LinkHandlerProxy));

            mProxyByHandlerInterface.Add(
                typeof(IAttributeHandler), typeof(AttributeHandlerProxy));

            mProxyByHandlerInterface.Add(
                typeof(IMarkerHandler), typeof(MarkerHandlerProxy));

            mProxyByHandlerInterface.Add(
                typeof(ILockHandler), typeof(LockHandlerProxy));

            mProxyByHandlerInterface.Add(
                typeof(IReviewHandler), typeof(ReviewHandlerProxy));

            mProxyByHandlerInterface.Add(
                typeof(IItemHandler), typeof(ItemHandlerProxy));

            mProxyByHandlerInterface.Add(
                typeof(IInfoHandler), typeof(InfoHandlerProxy));

            mProxyByHandlerInterface.Add(
                typeof(ISecurityHandler), typeof(SecurityHandlerProxy));

            mProxyByHandlerInterface.Add(
                typeof(ICacheHandler), typeof(CacheHandlerProxy));

            mProxyByHandlerInterface.Add(
                typeof(IReplicationHandler), typeof(ReplicationHandlerProxy));

            mProxyByHandlerInterface.Add(
                typeof(IForwardHandler), typeof(ForwardHandlerProxy));

            mProxyByHandlerInterface.Add(
                typeof(ICloudWorkspaceHandler), typeof(CloudWorkspaceHandlerProxy));

            mProxyByHandlerInterface.Add(
                typeof(ISubscriptionHandler), typeof(SubscriptionHandlerProxy));
        }

        /// <summary>
        /// Keyed by handler interface type, with the proxy class type as value; it is written only
        /// in the static constructor.
        /// </summary>
        static readonly Dictionary<Type, Type> mProxyByHandlerInterface;
    }
}
