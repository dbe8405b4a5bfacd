/*
 * Serves lock requests on the server for the codes from Unlock through ListLocks. Each request is
 * deserialized and the read is marked finished before the call goes to IServerLockHandler, along
 * with the organization, transaction, user and machine from CmCallContext.Current. Unlock answers
 * with an empty VoidMessage. ListLocks chooses between a listing of all locks and a listing for
 * one repository, then sets the response version from the version the request carries.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    internal class LockHandlerStub : IStub
    {
        internal LockHandlerStub(
            IServerLockHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mLockHandler = handler;
            mGetOrganizationId = getOrganizationId;

            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.Unlock;
            mMethodRange.End = PlasticMethods.ListLocks;
        }

        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        public INetworkMessage ProcessMessage(
            PlasticMethods method, PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.Unlock:
                    return Unlock(reader, finished);
                case PlasticMethods.ListLocks:
                    return ListLocks(reader, finished);
            }
            // Any code inside the range other than these two falls through to null.
            return null;
        }

        INetworkMessage Unlock(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UnlockMessage request = new UnlockMessage();
            request.Deserialize(reader);

            finished.Notify();

            // request.Locks is passed as a whole to one UnLock call, and nothing from the handler
            // is sent back.
            mLockHandler.UnLock(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.Locks,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage ListLocks(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ListLocksMessage request = new ListLocksMessage();
            request.Deserialize(reader);

            finished.Notify();

            System.Collections.Generic.List<LockInfo> locksinfo;

            // Context values are read once into locals because both branches below need them.
            uint organizationNumericId = mGetOrganizationId.Get(CmCallContext.Current.GetOrganization());
            System.Guid transaction = CmCallContext.Current.GetCurrentTransaction();
            SEID user = CmCallContext.Current.GetUser();
            string machineName = CmCallContext.Current.GetMachineName();

            // RepId.Invalid selects ListAllLocks, which takes no repository and ignores
            // WorkingBranchId; any other RepId calls ListLocks for that repository with
            // WorkingBranchId.
            if (request.RepId.Equals(RepId.Invalid))
                locksinfo = mLockHandler.ListAllLocks(
                    organizationNumericId,
                    request.Options,
                    transaction,
                    user,
                    machineName);
            else
                locksinfo = mLockHandler.ListLocks(
                    organizationNumericId,
                    request.RepId,
                    request.WorkingBranchId,
                    request.Options,
                    transaction,
                    user,
                    machineName);

            // For request versions above 3, MaxResponseVersion caps the version, so version 5 with
            // a maximum of 4 gives 4. Version 0 stays 0, and versions 1, 2 and 3 all get 1. The
            // response presumably uses this version when it serializes Locks, so a client is not
            // sent a format above what it asked for.
            var response = new LocksListResponseMessage();

            // response version will be the minimum version between the client and the server.
            if (request.Version > 3)
                response.Version = System.Math.Min(request.Version, request.MaxResponseVersion);
            else if (request.Version == 0)
                response.Version = 0;
            else
                response.Version = 1;

            response.Locks = locksinfo;

            return response;
        }

        MethodRange mMethodRange;
        IServerLockHandler mLockHandler;
        IGetOrganizationId mGetOrganizationId;
    }
}
