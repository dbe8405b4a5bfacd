/*
 * Implements ITriggerHandler by turning each call into a request message sent through the shared
 * IInvokeMethod to the stored server, then returning what the response message holds. For calls
 * tied to a repository type, the request's Version is set to 1 when that type is VCS; otherwise it
 * is left at the message's default. Only GetTrigger retries, once, with Version 0 when the server
 * rejects the method version; every other call lets exceptions from Invoke reach the caller.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public class TriggerHandlerProxy : ITriggerHandler, IPlasticProtocolProxy
    {
        public TriggerHandlerProxy(
            PlasticServer server,
            IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        #region ITriggerHandler Members

        TriggerInfo ITriggerHandler.CreateTrigger(TriggerInfo trigger)
        {
            CreateTriggerMessage invokeParams = new CreateTriggerMessage();
            invokeParams.Trigger = trigger;
            // The trigger is dereferenced here to choose the version, so a null trigger throws
            // NullReferenceException before anything is sent.
            if (trigger.RepositoryType == RepositoryType.VCS)
                invokeParams.Version = 1;

            TriggerInfoResponseMessage invokeResult
                = new TriggerInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateTrigger,
                invokeParams, invokeResult);

            return invokeResult.Trigger;
        }

        void ITriggerHandler.DeleteTrigger(TriggerInfo trigger)
        {
            DeleteTriggerMessage invokeParams = new DeleteTriggerMessage();
            invokeParams.Trigger = trigger;
            if (trigger.RepositoryType == RepositoryType.VCS)
                invokeParams.Version = 1;

            // The method returns nothing, so only an exception from Invoke reports a problem.
            VoidMessage invokeResult = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DeleteTrigger,
                invokeParams, invokeResult);
        }

        void ITriggerHandler.ExecuteAfterTrigger(Guid triggerTrId)
        {
            ExecuteAfterTriggerMessage invokeParams = new ExecuteAfterTriggerMessage();
            // Only the GUID is sent; there is no repository type and no version choice.
            invokeParams.GUID = triggerTrId;

            VoidMessage invokeResult = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ExecuteAfterTrigger,
                invokeParams, invokeResult);
        }

        TriggerInfo[] ITriggerHandler.GetFullTriggerList(
            RepositoryType repositoryType)
        {
            GetFullTriggerListMessage invokeParams = new GetFullTriggerListMessage();
            invokeParams.RepositoryType = repositoryType;
            // Reads the type back from the message just filled, which is the same as testing
            // repositoryType.
            if (invokeParams.RepositoryType == RepositoryType.VCS)
                invokeParams.Version = 1;

            TriggerInfoArrayResponseMessage invokeResult
                = new TriggerInfoArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetFullTriggerList,
                invokeParams, invokeResult);

            return invokeResult.TriggerArray;
        }

        TriggerInfo ITriggerHandler.GetTrigger(
            EnumTriggerType type, EnumTriggerEventType subtype,
            int position, RepositoryType repositoryType)
        {
            GetTriggerMessage invokeParams = new GetTriggerMessage();
            invokeParams.TriggerType = type;
            invokeParams.TriggerSubtype = subtype;
            invokeParams.Position = position;
            invokeParams.RepositoryType = repositoryType;
            if (repositoryType == RepositoryType.VCS)
                invokeParams.Version = 1;

            try
            {
                TriggerInfoResponseMessage invokeResult
                    = new TriggerInfoResponseMessage();

                mInvokeMethod.Invoke(
                    mServer, PlasticMethods.GetTrigger,
                    invokeParams, invokeResult);

                return invokeResult.Trigger;
            }
            catch(MethodVersion.MethodVersionNotSupportedException e)
            {
                // Retry only when the server supports nothing newer than version 0 and the request
                // asked for at most version 1. Example: a VCS request sent as version 1 to a
                // server reporting MaxVersionSupported 0 is resent as version 0. A server
                // reporting 1, or a request above version 1, rethrows.
                if (e.MaxVersionSupported != 0 || invokeParams.Version > 1)
                    throw;

                invokeParams.Version = 0;

                // A fresh response object is used so nothing from the failed attempt is read; a
                // second failure is not caught.
                TriggerInfoResponseMessage invokeResult
                    = new TriggerInfoResponseMessage();

                mInvokeMethod.Invoke(
                    mServer, PlasticMethods.GetTrigger,
                    invokeParams, invokeResult);

                return invokeResult.Trigger;
            }
        }

        TriggerInfo[] ITriggerHandler.GetTriggerList(
            EnumTriggerType type, EnumTriggerEventType subtype,
            RepositoryType repositoryType)
        {
            GetTriggerListMessage invokeParams = new GetTriggerListMessage();
            invokeParams.TriggerType = type;
            invokeParams.TriggerSubtype = subtype;
            invokeParams.RepositoryType = repositoryType;
            // There is no version fallback here, so a MethodVersionNotSupportedException from
            // Invoke reaches the caller.
            if (repositoryType == RepositoryType.VCS)
                invokeParams.Version = 1;

            TriggerInfoArrayResponseMessage invokeResult
                = new TriggerInfoArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetTriggerList,
                invokeParams, invokeResult);

            return invokeResult.TriggerArray;
        }

        void ITriggerHandler.UpdateTrigger(TriggerInfo trigger)
        {
            UpdateTriggerMessage invokeParams = new UpdateTriggerMessage();
            invokeParams.Trigger = trigger;
            if (trigger.RepositoryType == RepositoryType.VCS)
                invokeParams.Version = 1;

            VoidMessage invokeResult = new VoidMessage();

            mInvokeMethod.Invoke(
               mServer, PlasticMethods.UpdateTrigger,
               invokeParams, invokeResult);
        }

        #endregion

        #region IPlasticProtocolProxy Members

        /// <summary>
        /// Returns the invoker given to the constructor.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        #endregion

        /// <summary>
        /// Set only in the constructor and used by every call to reach the same server.
        /// </summary>
        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
