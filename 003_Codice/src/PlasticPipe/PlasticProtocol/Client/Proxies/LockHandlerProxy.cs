/*
 * Client-side lock handler that sends lock listing and unlock requests to a server through an
 * injected invoker. Both listing methods send a ListLocks message. If the server rejects its
 * version with MethodVersionNotSupportedException, they resend the same message once, with the
 * version lowered to the highest one the server reports and a fresh response object. A failure on
 * that second attempt is not caught and reaches the caller.
 */
using System.Collections.Generic;

using Codice.CM.Interfaces;
using Codice.CM.Common;

using PlasticPipe.PlasticProtocol.Messages;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public class LockHandlerProxy :
        ILockHandler,
        IPlasticProtocolProxy
    {
        public LockHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        List<LockInfo> ILockHandler.ListAllLocks(ListLockOptions options)
        {
            ListLocksMessage message = new ListLocksMessage();
            // Sends RepId.Invalid rather than a repository id, and sets no working branch;
            // otherwise the request matches ListLocks.
            message.RepId = RepId.Invalid;
            message.Options = options;

            LocksListResponseMessage response = new LocksListResponseMessage();
            try
            {
                mInvokeMethod.Invoke(
                    mServer, PlasticMethods.ListLocks,
                    message, response);
                return response.Locks;
            }
            catch (MethodVersionNotSupportedException ex)
            {
                // The retry reuses the same message, so only the version changes; a new response
                // object keeps anything from the failed call from being read.
                message.Version = ex.MaxVersionSupported;

                response = new LocksListResponseMessage();

                mInvokeMethod.Invoke(
                    mServer, PlasticMethods.ListLocks,
                    message, response);

                return response.Locks;
            }
        }

        List<LockInfo> ILockHandler.ListLocks(
            RepId repId, long workingBranchId, ListLockOptions options)
        {
            ListLocksMessage message = new ListLocksMessage();
            message.RepId = repId;
            message.Options = options;
            message.WorkingBranchId = workingBranchId;

            LocksListResponseMessage response = new LocksListResponseMessage();
            try
            {
                mInvokeMethod.Invoke(
                    mServer, PlasticMethods.ListLocks,
                    message, response);
                return response.Locks;
            }
            catch (MethodVersionNotSupportedException ex)
            {
                // A branch-scoped request is refused instead of downgraded when the server tops
                // out below version 3. For example, workingBranchId 7 with a maximum of 2 throws,
                // while workingBranchId -1 with a maximum of 2 is retried at version 2.
                if (workingBranchId != -1 && ex.MaxVersionSupported < 3)
                    throw new CmException(
                        "LIST_LOCKS_BY_REP_NOT_SUPPORTED", mServer.OriginalUrl);

                message.Version = ex.MaxVersionSupported;

                response = new LocksListResponseMessage();

                mInvokeMethod.Invoke(
                    mServer, PlasticMethods.ListLocks,
                    message, response);

                return response.Locks;
            }
        }

        /// <summary>
        /// Sends all the given items in one Unlock request; the VoidMessage response carries
        /// nothing back.
        /// </summary>
        void ILockHandler.UnLock(LockItem[] locks)
        {
            UnlockMessage message = new UnlockMessage();
            message.Locks = locks;

            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.Unlock, message, response);
        }

        /// <summary>
        /// Exposes the invoker used for every request of this proxy.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
