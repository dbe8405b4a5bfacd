/*
 * Serves the repository requests of the Plastic binary protocol on the server. Each supported
 * method code goes to a private handler that reads the matching request message from the reader,
 * tells the read-finished callback that reading is done, calls the IServerRepositoryHandler, and
 * wraps the result in a response message. Every handler gets the organization id from the current
 * call context through IGetOrganizationId and also passes the caller's user and machine name; the
 * create and add calls pass the author too. The stub holds no changing state: its three fields are
 * set once in the constructor and only read afterwards.
 */
using System;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Turns wire messages into calls on the repository handler and turns the results back into
    /// messages. Request decoding, the Notify call and response building all happen here, while the
    /// repository work itself is left entirely to the handler.
    /// </summary>
    public class RepositoryHandlerStub : IStub
    {
        /// <summary>
        /// Does all the repository work; each private method below makes exactly one call on it.
        /// </summary>
        readonly IServerRepositoryHandler mRepHandler;
        /// <summary>
        /// Turns the organization taken from the current call context into the id that is passed as
        /// the first argument of every handler call.
        /// </summary>
        readonly IGetOrganizationId mGetOrganizationId;
        /// <summary>
        /// Set only in the constructor and read only by Handles, so the range of method codes this
        /// stub claims never changes over its lifetime.
        /// </summary>
        readonly MethodRange mMethodRange;

        public RepositoryHandlerStub(IServerRepositoryHandler handler, IGetOrganizationId getOrganizationId)
        {
            mRepHandler = handler;
            mGetOrganizationId = getOrganizationId;
            // The range is given by two method codes, and whether a code falls inside depends on
            // the enum's ordering and on MethodRange.Contains. A method added to the switch below
            // also has to lie inside this range, or Handles will not claim it.
            mMethodRange = new MethodRange{Begin = PlasticMethods.CheckRepositoryExists, End = PlasticMethods.SetRepositoryHashingAlgorithm};
        }

        /// <summary>
        /// Answers only from the fixed range; it does not consult the switch in ProcessMessage.
        /// </summary>
        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Picks the private handler by method code. The reader is passed on unread, so each
        /// handler decides which message type to decode from it.
        /// </summary>
        public INetworkMessage ProcessMessage(PlasticMethods method, PlasticBinaryReader reader, IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.CreateRepository:
                    return CreateRepository(reader, finished);
                case PlasticMethods.CreateRepositoryWithGuid:
                    return CreateRepositoryWithGuid(reader, finished);
                case PlasticMethods.AddRepository:
                    return AddRepository(reader, finished);
                case PlasticMethods.DeleteRepository:
                    return DeleteRepository(reader, finished);
                case PlasticMethods.RenameRepository:
                    return RenameRepository(reader, finished);
                case PlasticMethods.CheckRepositoryExists:
                    return CheckRepositoryExists(reader, finished);
                case PlasticMethods.GetRepositoryList:
                    return GetRepositoryList(reader, finished);
                case PlasticMethods.GetRepositoryInfoByRepId:
                    return GetRepositoryInfoByRepId(reader, finished);
                case PlasticMethods.GetRepositoryInfoByName:
                    return GetRepositoryInfoByName(reader, finished);
                case PlasticMethods.GetRepositoryInfoByGuid:
                    return GetRepositoryInfoByGuid(reader, finished);
                case PlasticMethods.GetRepositoryHashingAlgorithm:
                    return GetRepositoryHashingAlgorithm(reader, finished);
                case PlasticMethods.SetRepositoryHashingAlgorithm:
                    return SetRepositoryHashingAlgorithm(reader, finished);
                case PlasticMethods.RepCommitTransaction:
                    return RepCommitTransaction(reader, finished);
                case PlasticMethods.RepRollbackTransaction:
                    return RepRollbackTransaction(reader, finished);
                case PlasticMethods.GetRepositoryServerInfo:
                    return GetRepositoryServerInfo(reader, finished);
                case PlasticMethods.CheckRepositoryServerDB:
                    return CheckRepositoryServerDB(reader, finished);
                case PlasticMethods.CheckRepositoryDB:
                    return CheckRepositoryDB(reader, finished);
                case PlasticMethods.CheckConnection:
                    return CheckConnection(reader, finished);
                case PlasticMethods.GetWorkingMode:
                    return GetWorkingMode(reader, finished);
                case PlasticMethods.CheckConnectionToRepository:
                    return CheckConnectionToRepository(reader, finished);
            }
            // A code without a case gets a null response, not an exception, so callers must be
            // ready for null.
            return null;
        }

        /// <summary>
        /// Looks up a repository by name for the caller's organization and returns the answer as a
        /// bool. This method shows the order that every handler here follows: decode, Notify, call
        /// the handler, build the response.
        /// </summary>
        INetworkMessage CheckRepositoryExists(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CheckRepositoryExistsMessage request = new CheckRepositoryExistsMessage();
            request.Deserialize(reader);

            // Notify runs only after the request is fully decoded and before the handler is
            // called, so reading from the reader is finished before any repository work starts.
            // Every method in this class keeps this order.
            finished.Notify();

            // The organization, user and machine are read from CmCallContext.Current at call time,
            // so one stub instance can serve requests from any organization without storing any of
            // them.
            bool exists = mRepHandler.CheckRepositoryExists(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepName,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            BoolResponseMessage response = new BoolResponseMessage();
            response.Response = exists;

            return response;
        }

        /// <summary>
        /// Creates a repository with the requested name and type and returns its info. Unlike
        /// delete and rename, this call also passes the author from the call context.
        /// </summary>
        INetworkMessage CreateRepository(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateRepositoryMessage request = new CreateRepositoryMessage();
            request.Deserialize(reader);

            finished.Notify();

            RepositoryInfo repInfo = mRepHandler.CreateRepository(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepName, request.RepType,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            RepositoryInfoResponseMessage response = new RepositoryInfoResponseMessage();

            // The response takes the version from the request, so the reply carries the version
            // number the client sent.
            response.Version = request.Version;

            response.RepInfo = repInfo;

            return response;
        }

        /// <summary>
        /// Same flow as CreateRepository, except that the client also supplies the repository guid,
        /// which is forwarded as it was received.
        /// </summary>
        INetworkMessage CreateRepositoryWithGuid(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateRepositoryWithGuidMessage request = new CreateRepositoryWithGuidMessage();
            request.Deserialize(reader);

            finished.Notify();

            RepositoryInfo repInfo = mRepHandler.CreateRepositoryWithGuid(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepName, 
                request.RepGuid, 
                request.RepType,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            RepositoryInfoResponseMessage response = new RepositoryInfoResponseMessage();

            response.Version = request.Version;

            response.RepInfo = repInfo;

            return response;
        }

        /// <summary>
        /// Passes both the repository database and the name from the request to the handler. There
        /// is no result, so the reply is an empty VoidMessage, and any exception from the handler
        /// leaves this method uncaught.
        /// </summary>
        INetworkMessage AddRepository(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            AddRepositoryMessage request = new AddRepositoryMessage();
            request.Deserialize(reader);

            finished.Notify();

            mRepHandler.AddRepository(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepositoryDb, request.RepName,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Deletes by numeric repository id rather than by name. Only the user and machine identify
        /// the caller here; no author is passed.
        /// </summary>
        INetworkMessage DeleteRepository(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteRepositoryMessage request = new DeleteRepositoryMessage();
            request.Deserialize(reader);

            finished.Notify();

            mRepHandler.DeleteRepository(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Renames the repository given by id to NewName and replies with an empty message. The
        /// handler receives both values as they were decoded.
        /// </summary>
        INetworkMessage RenameRepository(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RenameRepositoryMessage request = new RenameRepositoryMessage();
            request.Deserialize(reader);

            finished.Notify();

            mRepHandler.RenameRepository(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId, request.NewName,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }
        
        /// <summary>
        /// Lists the repositories of the requested type for the caller's organization. The array
        /// from the handler goes into the response unchanged, with no null check or copy in this
        /// method.
        /// </summary>
        INetworkMessage GetRepositoryList(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRepositoryListMessage request = new GetRepositoryListMessage();
            request.Deserialize(reader);

            finished.Notify();

            RepositoryInfo[] reps = mRepHandler.GetRepositoryList(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepositoryType,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            // The reply echoes the request's version, in the same way as the single-info replies
            // below.
            RepositoryListInfoResponseMessage response = new RepositoryListInfoResponseMessage();

            response.Version = request.Version;

            response.RepInfoArray = reps;

            return response;
        }

        /// <summary>
        /// The first of three lookups that all call an overload of GetRepositoryInfo. The overloads
        /// differ only in the key (id, name or guid), and each result is wrapped in the same
        /// response type.
        /// </summary>
        INetworkMessage GetRepositoryInfoByRepId(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRepositoryInfoByRepIdMessage request = new GetRepositoryInfoByRepIdMessage();
            request.Deserialize(reader);

            finished.Notify();

            RepositoryInfo repInfo = mRepHandler.GetRepositoryInfo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            RepositoryInfoResponseMessage response = new RepositoryInfoResponseMessage();

            response.Version = request.Version;

            response.RepInfo = repInfo;

            return response;
        }

        /// <summary>
        /// Looks a repository up by name; apart from the key, it is the same as the lookup by id.
        /// </summary>
        INetworkMessage GetRepositoryInfoByName(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRepositoryInfoByNameMessage request = new GetRepositoryInfoByNameMessage();
            request.Deserialize(reader);

            finished.Notify();

            RepositoryInfo repInfo = mRepHandler.GetRepositoryInfo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepName, 
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            RepositoryInfoResponseMessage response = new RepositoryInfoResponseMessage();

            response.Version = request.Version;

            response.RepInfo = repInfo;

            return response;
        }

        /// <summary>
        /// Looks a repository up by guid through the third GetRepositoryInfo overload.
        /// </summary>
        INetworkMessage GetRepositoryInfoByGuid(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRepositoryInfoByGuidMessage request = new GetRepositoryInfoByGuidMessage();
            request.Deserialize(reader);

            finished.Notify();

            RepositoryInfo repInfo = mRepHandler.GetRepositoryInfo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepGuid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            RepositoryInfoResponseMessage response = new RepositoryInfoResponseMessage();

            // Unlike the lookups by id and name, the version is fixed at 1 here instead of being
            // copied from the request.
            response.Version = 1;

            response.RepInfo = repInfo;

            return response;
        }

        /// <summary>
        /// Returns the hashing algorithm the handler reports for the repository with the given id.
        /// The reply has no version field to set.
        /// </summary>
        INetworkMessage GetRepositoryHashingAlgorithm(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRepositoryHashingAlgorithmMessage request = new GetRepositoryHashingAlgorithmMessage();
            request.Deserialize(reader);

            finished.Notify();

            Codice.Utils.HashAlgorithmType hashAlgorithm =
                mRepHandler.GetRepositoryHashingAlgorithm(
                    mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                    request.RepId,
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            HashAlgorithmTypeResponseMessage response = new HashAlgorithmTypeResponseMessage();
            response.HashAlgorithm = hashAlgorithm;

            return response;
        }

        /// <summary>
        /// Stores the algorithm that came in the request for the given repository id. The reply is
        /// empty, and any handler exception propagates to the caller.
        /// </summary>
        INetworkMessage SetRepositoryHashingAlgorithm(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetRepositoryHashingAlgorithmMessage request = new SetRepositoryHashingAlgorithmMessage();
            request.Deserialize(reader);

            finished.Notify();

            mRepHandler.SetRepositoryHashingAlgorithm(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                request.HashAlgorithm,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Commits the repository transaction identified by TrId. The stub keeps no transaction
        /// state, so all matching of ids is up to the handler.
        /// </summary>
        INetworkMessage RepCommitTransaction(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RepCommitTransactionMessage request = new RepCommitTransactionMessage();
            request.Deserialize(reader);

            finished.Notify();

            mRepHandler.RepCommitTransaction(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.TrId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Rolls back the transaction identified by TrId. Like commit, it is a plain pass-through
        /// that replies with an empty message.
        /// </summary>
        INetworkMessage RepRollbackTransaction(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RepRollbackTransactionMessage request = new RepRollbackTransactionMessage();
            request.Deserialize(reader);

            finished.Notify();

            mRepHandler.RepRollbackTransaction(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.TrId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Requests server-wide info, so only the organization, user and machine are passed and no
        /// repository key.
        /// </summary>
        INetworkMessage GetRepositoryServerInfo(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // The request carries no fields, but it is still decoded from the reader so that the
            // message body is consumed before Notify.
            VoidMessage request = new VoidMessage();
            request.Deserialize(reader);

            finished.Notify();

            RepositoryServerInfo repServerInfo = mRepHandler.GetRepositoryServerInfo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            RepositoryServerInfoResponseMessage response = new RepositoryServerInfoResponseMessage();

            response.RepServerInfo = repServerInfo;

            return response;
        }

        /// <summary>
        /// Runs a database check on the repository server and returns the errors it finds. The
        /// non-generic list from the handler is placed in the response as it is.
        /// </summary>
        INetworkMessage CheckRepositoryServerDB(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage request = new VoidMessage();
            request.Deserialize(reader);

            finished.Notify();

            System.Collections.IList errorlist =
                mRepHandler.CheckRepositoryServerDB(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            DbErrorListResponseMessage response = new DbErrorListResponseMessage();

            response.ErrorList = errorlist;

            return response;
        }

        /// <summary>
        /// Same as the server-wide check, but limited to the repository with the id from the
        /// request.
        /// </summary>
        INetworkMessage CheckRepositoryDB(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CheckRepositoryDbMessage request = new CheckRepositoryDbMessage();
            request.Deserialize(reader);

            finished.Notify();

            System.Collections.IList errorlist =
                mRepHandler.CheckRepositoryDB(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            DbErrorListResponseMessage response = new DbErrorListResponseMessage();

            response.ErrorList = errorlist;

            return response;
        }

        /// <summary>
        /// Reports the working mode for the caller's organization. The request is empty and is
        /// decoded only to consume it.
        /// </summary>
        INetworkMessage GetWorkingMode(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage request = new VoidMessage();
            request.Deserialize(reader);

            finished.Notify();

            Codice.CM.Common.SEIDWorkingMode SEIDWorkingMode = mRepHandler.GetWorkingMode(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SEIDWorkingModeResponseMessage response = new SEIDWorkingModeResponseMessage();

            response.SEIDWorkingMode = SEIDWorkingMode;

            return response;
        }

        /// <summary>
        /// Checks the connection without naming a repository; it uses the CheckConnection overload
        /// that takes only the organization, user and machine.
        /// </summary>
        INetworkMessage CheckConnection(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage request = new VoidMessage();
            request.Deserialize(reader);

            finished.Notify();

            bool connected = mRepHandler.CheckConnection(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            BoolResponseMessage response = new BoolResponseMessage();

            response.Response = connected;

            return response;
        }

        /// <summary>
        /// Checks the connection to one named repository. It calls the CheckConnection overload
        /// that also takes RepName and returns the same bool response as CheckConnection.
        /// </summary>
        INetworkMessage CheckConnectionToRepository(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CheckConnectionToRepositoryMessage request = new
                CheckConnectionToRepositoryMessage();
            request.Deserialize(reader);

            finished.Notify();

            bool connected = mRepHandler.CheckConnection(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepName,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            BoolResponseMessage response = new BoolResponseMessage();

            response.Response = connected;

            return response;
        }
    }
}
