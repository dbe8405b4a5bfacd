/*
 * Serves trigger management calls on the server, claiming the methods from CreateTrigger to
 * ExecuteAfterTrigger. Each call reads its request message from the reader, signals that reading
 * is finished, and forwards the request to the server trigger handler. The organization id,
 * current transaction, user and machine name are taken from the call context and passed along with
 * it. Calls that return trigger data cap the response version at the highest version the client
 * declared in its request. Delete, update and execute-after calls answer with an empty
 * VoidMessage.
 */
using System;

using Codice.CM.Common.Serialization;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

using Codice.LogWrapper;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    internal class TriggerHandlerStub : IStub
    {
        /// <summary>
        /// Unlike the subscription stub, these fields are not readonly, although only this
        /// constructor assigns them.
        /// </summary>
        internal TriggerHandlerStub(IServerTriggerHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mTriggerHandler = handler;
            mGetOrganizationId = getOrganizationId;
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.CreateTrigger;
            mMethodRange.End = PlasticMethods.ExecuteAfterTrigger;
        }

        public bool Handles(PlasticMethods method)
        {
            // Handles and ProcessMessage are public members here, so they can be called on the
            // class directly as well as through IStub.
            return mMethodRange.Contains(method);
        }

        public INetworkMessage ProcessMessage(
            PlasticMethods method, PlasticBinaryReader reader, IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.CreateTrigger:
                    return CreateTrigger(reader, finished);
                case PlasticMethods.DeleteTrigger:
                    return DeleteTrigger(reader, finished);
                case PlasticMethods.UpdateTrigger:
                    return UpdateTrigger(reader, finished);
                case PlasticMethods.GetTrigger:
                    return GetTrigger(reader, finished);
                case PlasticMethods.GetTriggerList:
                    return GetTriggerList(reader, finished);
                case PlasticMethods.GetFullTriggerList:
                    return GetFullTriggerList(reader, finished);
                case PlasticMethods.ExecuteAfterTrigger:
                    return ExecuteAfterTrigger(reader, finished);
            }

            // A method in the range without a case above yields null rather than a response.
            return null;
        }

        INetworkMessage CreateTrigger(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateTriggerMessage message = new CreateTriggerMessage();

            message.Deserialize(reader);
            finished.Notify();

            // Every handler call here also receives the current transaction from the call context,
            // in addition to the organization id, user and machine name.
            TriggerInfo triggerInfo = mTriggerHandler.CreateTrigger(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.Trigger,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            TriggerInfoResponseMessage response = new TriggerInfoResponseMessage();
            // The response is marked with the lower of its own version and the version the client
            // can read. For example, if the response's version were 3 and the client sent
            // MaxResponseVersion 2, Min yields 2 and the response goes out marked version 2.
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.Trigger = triggerInfo;
            return response;
        }

        INetworkMessage DeleteTrigger(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteTriggerMessage message = new DeleteTriggerMessage();

            message.Deserialize(reader);
            finished.Notify();

            mTriggerHandler.DeleteTrigger(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.Trigger,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            // Delete has no result, so it returns a VoidMessage instead of null, which
            // ProcessMessage yields only for methods without a case.
            return new VoidMessage();
        }

        INetworkMessage UpdateTrigger(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UpdateTriggerMessage message = new UpdateTriggerMessage();

            message.Deserialize(reader);
            finished.Notify();

            mTriggerHandler.UpdateTrigger(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.Trigger,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage GetTrigger(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetTriggerMessage message = new GetTriggerMessage();

            message.Deserialize(reader);
            finished.Notify();

            // A single trigger is located by type, subtype, position and repository type, all read
            // from the request.
            TriggerInfo triggerInfo = mTriggerHandler.GetTrigger(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.TriggerType,
                message.TriggerSubtype,
                message.Position,
                message.RepositoryType,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            TriggerInfoResponseMessage response = new TriggerInfoResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.Trigger = triggerInfo;
            return response;
        }

        INetworkMessage GetTriggerList(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetTriggerListMessage message = new GetTriggerListMessage();

            message.Deserialize(reader);
            finished.Notify();

            // The list query uses the same fields as GetTrigger except position, so it can return
            // several triggers of one type and subtype.
            TriggerInfo[] triggerArray = mTriggerHandler.GetTriggerList(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.TriggerType,
                message.TriggerSubtype,
                message.RepositoryType,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            TriggerInfoArrayResponseMessage response = new TriggerInfoArrayResponseMessage();
            response.TriggerArray = triggerArray;
            // Here the version cap is applied after the array is set; the order of these two
            // assignments does not change the result.
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            return response;
        }

        INetworkMessage GetFullTriggerList(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetFullTriggerListMessage message = new GetFullTriggerListMessage();

            message.Deserialize(reader);
            finished.Notify();

            // The full list is filtered only by repository type, with no trigger type or subtype.
            TriggerInfo[] triggerArray = mTriggerHandler.GetFullTriggerList(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepositoryType,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            TriggerInfoArrayResponseMessage response = new TriggerInfoArrayResponseMessage();
            response.TriggerArray = triggerArray;
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            return response;
        }

        INetworkMessage ExecuteAfterTrigger(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ExecuteAfterTriggerMessage message = new ExecuteAfterTriggerMessage();

            message.Deserialize(reader);
            finished.Notify();

            // The trigger to run is named by the GUID read from the request, and nothing is
            // returned beyond the VoidMessage.
            mTriggerHandler.ExecuteAfterTrigger(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.GUID,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        IServerTriggerHandler mTriggerHandler;
        IGetOrganizationId mGetOrganizationId;
        MethodRange mMethodRange;
    }
}
