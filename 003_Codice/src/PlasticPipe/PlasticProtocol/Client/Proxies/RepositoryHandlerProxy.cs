/*
 * A client-side proxy that carries out repository operations on a remote server: each remote call
 * wraps its arguments in a request message, creates an empty response message, passes both to the
 * stored invoker together with the stored server and a method identifier, and then reads the
 * result from the response. Both fields are set once in the constructor and shared by every call.
 * Several methods adapt to servers that lack a method or a message version: VCS requests go out as
 * version 0 and other types as version 1, some lookups retry at version 0, a GUID lookup falls
 * back to scanning repository lists, and a missing hashing-algorithm method yields None.
 */
using System;
using System.Net.NetworkInformation;
using System.Collections;

using PlasticPipe.PlasticProtocol.Messages;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public class RepositoryHandlerProxy : IRepositoryHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Neither argument is checked here; every remote call later uses both exactly as given.
        /// </summary>
        public RepositoryHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        bool IRepositoryHandler.CheckRepositoryExists(string repositoryName)
        {
            CheckRepositoryExistsMessage message = new CheckRepositoryExistsMessage();
            message.RepName = repositoryName;

            BoolResponseMessage aux = new BoolResponseMessage();

            // Invoke fills the response object in place, so the result is read from aux only after
            // it returns; exceptions from Invoke reach the caller unchanged.
            mInvokeMethod.Invoke(mServer, PlasticMethods.CheckRepositoryExists,
                message, aux);

            return aux.Response;
        }

        /// <summary>
        /// The protocol has no method to undelete a repository.
        /// </summary>
        RepositoryInfo IRepositoryHandler.UndeleteRepository(Guid guid, string newName)
        {
            throw new NotSupportedException();
        }

        RepositoryInfo IRepositoryHandler.CreateRepository(string repositoryName, RepositoryType type)
        {
            CreateRepositoryMessage message = new CreateRepositoryMessage();
            message.RepName = repositoryName;
            message.RepType = type;
            // The version byte follows the type: VCS is sent as 0 and every other type as 1, so
            // creating a non-VCS repository needs a server that accepts version 1.
            message.Version = (type == RepositoryType.VCS) ? (byte) 0 : (byte) 1;

            RepositoryInfoResponseMessage aux = new RepositoryInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateRepository,
                message, aux);

            // For a version 0 request the returned info is marked VCS whatever type the server put
            // in it; this assumes RepInfo was filled and is not null.
            if (message.Version == 0)
                aux.RepInfo.Type = RepositoryType.VCS;

            return aux.RepInfo;
        }

        RepositoryInfo IRepositoryHandler.CreateRepositoryWithGuid(string repositoryName, Guid repGuid, RepositoryType type)
        {
            CreateRepositoryWithGuidMessage message = new CreateRepositoryWithGuidMessage();
            message.RepName = repositoryName;
            message.RepGuid = repGuid;
            message.RepType = type;
            // Same version rule as CreateRepository: 0 for VCS, 1 for any other type.
            message.Version = (type == RepositoryType.VCS) ? (byte) 0 : (byte) 1;

            RepositoryInfoResponseMessage aux = new RepositoryInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateRepositoryWithGuid,
                message, aux);
            // As in CreateRepository, a version 0 request forces the returned type to VCS.
            if (message.Version == 0)
                aux.RepInfo.Type = RepositoryType.VCS;

            return aux.RepInfo;
        }

        void IRepositoryHandler.AddRepository(string repositoryDb, string repositoryName)
        {
            AddRepositoryMessage message = new AddRepositoryMessage();
            message.RepositoryDb = repositoryDb;
            message.RepName = repositoryName;

            // A VoidMessage carries no data back, so success means only that Invoke returned
            // without throwing.
            VoidMessage aux = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.AddRepository,
                message, aux);
        }

        void IRepositoryHandler.DeleteRepository(RepId repId)
        {
            DeleteRepositoryMessage message = new DeleteRepositoryMessage();
            message.RepId = repId;

            VoidMessage aux = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.DeleteRepository,
                message, aux);
        }

        void IRepositoryHandler.RenameRepository(RepId repId, string newName)
        {
            RenameRepositoryMessage message = new RenameRepositoryMessage();
            message.RepId = repId;
            message.NewName = newName;

            VoidMessage aux = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.RenameRepository
                , message, aux);
        }

        RepositoryInfo[] IRepositoryHandler.GetRepositoryList(RepositoryType type)
        {
            GetRepositoryListMessage message = new GetRepositoryListMessage();

            // Version is 0 for VCS and 1 otherwise; GetRepositoryInfo(Guid) depends on this, since
            // listing Unknown sends version 1.
            message.Version = (type == RepositoryType.VCS) ? (byte) 0 : (byte) 1;
            message.RepositoryType = type;

            try
            {
                RepositoryListInfoResponseMessage aux = new RepositoryListInfoResponseMessage();

                mInvokeMethod.Invoke(mServer, PlasticMethods.GetRepositoryList,
                    message, aux);

                return aux.RepInfoArray;
            }
            catch (MethodVersionNotSupportedException ex)
            {
                // A server that rejects version 1 cannot list non-VCS types, so an empty array
                // stands for "none of this type" instead of an error.
                if (type != RepositoryType.VCS)
                {
                    // Compatibility with old servers that don't support SVN repositories
                    return new RepositoryInfo[] { };
                }

                // Reached only for VCS requests; the same message is resent at version 0, and any
                // exception from this second call propagates.
                message.Version = 0;

                RepositoryListInfoResponseMessage aux = new RepositoryListInfoResponseMessage();

                mInvokeMethod.Invoke(mServer, PlasticMethods.GetRepositoryList,
                    message, aux);

                return aux.RepInfoArray;
            }
        }


        RepositoryInfo IRepositoryHandler.GetRepositoryInfo(RepId repId)
        {
            GetRepositoryInfoByRepIdMessage message = new GetRepositoryInfoByRepIdMessage();
            message.RepId = repId;

            // The first attempt sends whatever version the message carries by default; only a
            // MethodVersionNotSupportedException leads to the retry below.
            try
            {
                RepositoryInfoResponseMessage aux = new RepositoryInfoResponseMessage();

                mInvokeMethod.Invoke(mServer, PlasticMethods.GetRepositoryInfoByRepId,
                    message, aux);

                return aux.RepInfo;
            }
            catch (MethodVersionNotSupportedException ex)
            {
                // The retry uses version 0, and the answer is then labelled VCS, matching the
                // version 0 rule used when creating repositories.
                message.Version = 0;

                RepositoryInfoResponseMessage aux = new RepositoryInfoResponseMessage();

                mInvokeMethod.Invoke(mServer, PlasticMethods.GetRepositoryInfoByRepId,
                    message, aux);

                aux.RepInfo.Type = RepositoryType.VCS;

                return aux.RepInfo;
            }
        }

        RepositoryInfo IRepositoryHandler.GetRepositoryInfo(string name)
        {
            GetRepositoryInfoByNameMessage message = new GetRepositoryInfoByNameMessage();
            message.RepName = name;

            try
            {
                RepositoryInfoResponseMessage aux = new RepositoryInfoResponseMessage();

                mInvokeMethod.Invoke(mServer, PlasticMethods.GetRepositoryInfoByName,
                    message, aux);

                return aux.RepInfo;
            }
            catch (MethodVersionNotSupportedException ex)
            {
                // Same retry as the RepId lookup: resend at version 0 and label the answer VCS.
                message.Version = 0;

                RepositoryInfoResponseMessage aux = new RepositoryInfoResponseMessage();

                mInvokeMethod.Invoke(mServer, PlasticMethods.GetRepositoryInfoByName,
                    message, aux);

                aux.RepInfo.Type = RepositoryType.VCS;

                return aux.RepInfo;
            }
        }

        /// <summary>
        /// Unlike the other lookups, this one catches MethodNotFoundException, which covers a
        /// server with no GUID lookup at all, and then searches the repository lists instead.
        /// </summary>
        RepositoryInfo IRepositoryHandler.GetRepositoryInfo(Guid guid)
        {
            try
            {
                GetRepositoryInfoByGuidMessage message = new GetRepositoryInfoByGuidMessage();
                message.RepGuid = guid;

                RepositoryInfoResponseMessage aux = new RepositoryInfoResponseMessage();

                mInvokeMethod.Invoke(mServer, PlasticMethods.GetRepositoryInfoByGuid,
                    message, aux);

                return aux.RepInfo;
            }
            catch (MethodNotFoundException ex)
            {
                // Filled by one of up to three list calls below: Unknown first, then VCS when that
                // is empty or its version is rejected.
                RepositoryInfo[] repsInfo;
                try
                {
                    // Unknown is not VCS, so this goes out as version 1; a server that rejects it
                    // answers with an empty list, so an empty result is asked again with VCS at
                    // version 0, which returns only VCS repositories.
                    repsInfo = ((IRepositoryHandler)this).GetRepositoryList(RepositoryType.Unknown);
                    if (repsInfo.Length == 0)
                        repsInfo = ((IRepositoryHandler)this).GetRepositoryList(RepositoryType.VCS);
                }
                catch (MethodVersionNotSupportedException)
                {
                    // Reached when the version 1 list request is rejected outright; the VCS list
                    // at version 0 is the only list left to search.
                    repsInfo = ((IRepositoryHandler)this).GetRepositoryList(RepositoryType.VCS);
                }

                // Linear scan by GUID; the first match is returned, and an empty or matchless list
                // falls through to the not-found exception.
                foreach (RepositoryInfo repInfo in repsInfo)
                {
                    if (repInfo.GUID != guid)
                        continue;
                    return repInfo;
                }

                // this will generate same exception server is generating
                throw new CmException("REP_NOT_FOUND", new object[]
                {
                    guid.ToString()
                });
            }
        }

        /// <summary>
        /// The server's answer is returned as is; only a missing method is turned into a value
        /// instead of an error.
        /// </summary>
        Codice.Utils.HashAlgorithmType IRepositoryHandler.GetRepositoryHashingAlgorithm(RepId repId)
        {
            try
            {
                GetRepositoryHashingAlgorithmMessage message = new GetRepositoryHashingAlgorithmMessage();
                message.RepId = repId;

                HashAlgorithmTypeResponseMessage aux = new HashAlgorithmTypeResponseMessage();

                mInvokeMethod.Invoke(
                    mServer,
                    PlasticMethods.GetRepositoryHashingAlgorithm,
                    message,
                    aux);

                return aux.HashAlgorithm;
            }
            catch (MethodNotFoundException ex)
            {
                // A server without this method is reported as using no hashing algorithm (None)
                // instead of failing, so callers must handle None.
                return Codice.Utils.HashAlgorithmType.None;
            }
        }

        void IRepositoryHandler.SetRepositoryHashingAlgorithm(RepId repId, Codice.Utils.HashAlgorithmType algorithm)
        {
            SetRepositoryHashingAlgorithmMessage message = new SetRepositoryHashingAlgorithmMessage();
            message.RepId = repId;
            // The algorithm is sent unchanged; unlike the getter, this method has no fallback
            // value.
            message.HashAlgorithm = algorithm;

            VoidMessage aux = new VoidMessage();

            try
            {
                mInvokeMethod.Invoke(
                    mServer,
                    PlasticMethods.SetRepositoryHashingAlgorithm,
                    message,
                    aux);
            }
            catch (MethodNotFoundException ex)
            {
                // A missing method becomes a CmException that keeps the original as inner
                // exception and names the server by its OriginalUrl; other exceptions pass through
                // untouched.
                throw new CmException(
                    ex,
                    "SET_REPOSITORY_HASHING_ALGORITHM_NOT_SUPPORTED_BY_SERVER",
                    new object[] { mServer.OriginalUrl });
            }
        }

        /// <summary>
        /// Commits the server-side transaction identified by trId; only the id is sent, and nothing
        /// is returned beyond Invoke completing.
        /// </summary>
        void IRepositoryHandler.RepCommitTransaction(Guid trId)
        {
            RepCommitTransactionMessage message = new RepCommitTransactionMessage();
            message.TrId = trId;

            VoidMessage aux = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.RepCommitTransaction,
                message, aux);
        }

        /// <summary>
        /// Rolls back the transaction identified by trId, built the same way as the commit call.
        /// </summary>
        void IRepositoryHandler.RepRollbackTransaction(Guid trId)
        {
            RepRollbackTransactionMessage message = new RepRollbackTransactionMessage();
            message.TrId = trId;

            VoidMessage aux = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.RepRollbackTransaction,
                message, aux);
        }

        RepositoryServerInfo IRepositoryHandler.GetRepositoryServerInfo()
        {
            // No arguments are needed, so an empty VoidMessage serves as the request.
            VoidMessage message = new VoidMessage();

            RepositoryServerInfoResponseMessage aux = new RepositoryServerInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetRepositoryServerInfo,
                message,
                aux);

            return aux.RepServerInfo;
        }

        /// <summary>
        /// Returns the server's list of database errors exactly as received in the response
        /// message.
        /// </summary>
        IList IRepositoryHandler.CheckRepositoryServerDB()
        {
            VoidMessage message = new VoidMessage();

            DbErrorListResponseMessage serverAux = new DbErrorListResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.CheckRepositoryServerDB, message, serverAux);

            return serverAux.ErrorList;
        }

        /// <summary>
        /// Same as the server-wide check but limited to the repository given by repId.
        /// </summary>
        IList IRepositoryHandler.CheckRepositoryDB(RepId repId)
        {
            CheckRepositoryDbMessage message = new CheckRepositoryDbMessage();
            message.RepId = repId;

            DbErrorListResponseMessage serverAux = new DbErrorListResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.CheckRepositoryDB, message, serverAux);

            return serverAux.ErrorList;
        }

        /// <summary>
        /// Returns the server's boolean answer; a connection failure inside Invoke surfaces as an
        /// exception, not as false.
        /// </summary>
        bool IRepositoryHandler.CheckConnection()
        {
            VoidMessage message = new VoidMessage();

            BoolResponseMessage serverAux = new BoolResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.CheckConnection, message, serverAux);

            return serverAux.Response;
        }

        /// <summary>
        /// Returns the working mode the server reports, read from the response after Invoke.
        /// </summary>
        SEIDWorkingMode IRepositoryHandler.GetWorkingMode()
        {
            VoidMessage message = new VoidMessage();

            SEIDWorkingModeResponseMessage serverAux = new SEIDWorkingModeResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetWorkingMode,
                message,
                serverAux);

            return serverAux.SEIDWorkingMode;
        }

        /// <summary>
        /// Overload that checks the connection to a single repository, chosen by name, through a
        /// separate protocol method.
        /// </summary>
        bool IRepositoryHandler.CheckConnection(string repName)
        {
            CheckConnectionToRepositoryMessage message = new CheckConnectionToRepositoryMessage();
            message.RepName = repName;

            BoolResponseMessage serverAux = new BoolResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.CheckConnectionToRepository, message, serverAux);

            return serverAux.Response;
        }

        /// <summary>
        /// Exposes the same invoker instance this proxy sends all its calls through.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        /// <summary>
        /// Target of every call; its OriginalUrl also appears in the unsupported-hashing error.
        /// </summary>
        PlasticServer mServer;

        /// <summary>
        /// Performs the actual request and response exchange for every method in this proxy.
        /// </summary>
        IInvokeMethod mInvokeMethod;
    }
}
