using System;
using Codice.CM.Common;
using Codice.Client.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Interfaces;
using Codice.Client.Commands;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Replication
{
    /// <summary>
    /// Runs a push or fetch between two repository servers directly, and can preview the changesets
    /// that would move.
    /// </summary>
    public class DirectReplicationOperation : ReplicationOperation
    {
        public DirectReplicationOperation(
            ICmdNotifier notifier)
            : base(notifier)
        {
        }

        /// <summary>
        /// Blocks until the server reports DataWritten, an error or a user cancel. The status and
        /// call-context transaction are reset on every exit path.
        /// </summary>
        public void Run(
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranchInfo,
            RepositoryInfo dstRepInfo,
            Credentials auth,
            FetchOptions fetchOptions,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            bool bFetch)
        {
            CheckNotSameRepository(srcRepInfo,dstRepInfo);

            // A hydrate fetches in the opposite direction, so source and destination are exchanged
            // before any other step uses them.
            if (IsHydrate(fetchOptions))
            {
                RepositoryInfo swap = srcRepInfo;
                srcRepInfo = dstRepInfo;
                dstRepInfo = swap;
            }

            // Only the remote side is adjusted; the side handled by the local handler keeps its
            // resolved server so it can still be reached.
            if (bFetch)
                srcRepInfo = AdjustRepository(srcRepInfo);
            else
                dstRepInfo = AdjustRepository(dstRepInfo);

            // Certificate checks go to the remote end: the source on a fetch, the destination on a
            // push.
            string server = bFetch ? srcRepInfo.Server : dstRepInfo.Server;

            SetOperationAsStarted();

            try
            {
                // The handler always talks to the local end of the transfer, which is the opposite
                // server from the one in 'server'.
                if (bFetch)
                    InitReplHandler(dstRepInfo.Server);
                else
                    InitReplHandler(srcRepInfo.Server);

                Guid trId;

                try
                {
                    // Cloud servers skip the certificate probe.
                    if (!CmConnection.Get().GetBuildPlasticServer().FromString(server).IsCloud)
                        ContactServerToForceSSLCertCheck(server);

                    if (bFetch)
                    {
                        trId = StartFetch(
                            srcRepInfo, srcBranchInfo, dstRepInfo, auth,
                            fetchOptions,
                            translationMode, translationTable,
                            ReplHandler);
                    }
                    else
                    {
                        trId = ReplHandler.StartPush(
                            srcRepInfo.Id, srcBranchInfo, dstRepInfo,
                            auth,
                            IsFetchOptionSet(fetchOptions, FetchOptions.FetchAcls),
                            true,
                            translationMode, translationTable);
                    }
                }
                catch (Exception ex)
                {
                    // A failure while starting leaves no transaction to cancel, so only an error
                    // status is recorded before rethrowing.
                    ReplicationStatus status = new ReplicationStatus();
                    status.Status = EnumReplicationStatus.Error;
                    status.ErrorException = ex;
                    SetStatus(status);
                    throw;
                }

                SetTrId(trId);
                // Later handler calls on this thread run inside the new transaction until
                // CleanTransactionData in the finally block.
                CmCallContext.Current.SetCurrentTransaction(trId);

                try
                {
                    ReplicationStatus status = WaitLoop(
                        EnumReplicationStatus.DataWritten);

                    // A user cancel returns quietly without calling Finish; Cancel has already
                    // handled the transaction.
                    if (IsCanceledByUser())
                        return;

                    if (status.Status == EnumReplicationStatus.Error)
                        throw status.ErrorException;

                    Finish();
                }
                catch (Exception)
                {
                    // Any failure after the transaction starts cancels it before rethrowing, so
                    // the server does not keep a half-finished replication.
                    Cancel();
                    throw;
                }
            }
            finally
            {
                SetOperationAsFinished();
                CmCallContext.Current.CleanTransactionData();
            }
        }

        static bool IsHydrate(FetchOptions fetchOptions)
        {
            return (fetchOptions & FetchOptions.Hydrate) == FetchOptions.Hydrate;
        }

        /// <summary>
        /// Tries the overload that takes full FetchOptions first. If the server does not support
        /// it, falls back to the one that only takes the ACL flag.
        /// </summary>
        static Guid StartFetch(
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranchInfo,
            RepositoryInfo dstRepInfo,
            Credentials auth,
            FetchOptions options,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            IReplicationHandler replHandler)
        {
            try
            {
                return replHandler.StartFetch(
                    srcRepInfo, srcBranchInfo, dstRepInfo.Id,
                    auth,
                    options,
                    translationMode,
                    translationTable);
            }
            catch (Exception e)
            {
                if (!NotSupportedMethod.IsNotSupportedMethodError(e))
                    throw;

                // Hydrate and NoData cannot be expressed with the older overload, so they fail
                // with a clear error instead of quietly doing a full fetch.
                if (IsFetchOptionSet(options, FetchOptions.Hydrate))
                    throw new CmException(
                        "HYDRATE_NOT_SUPPORTED",
                        ResolveServer.ToDisplayString(dstRepInfo.Server));

                if (IsFetchOptionSet(options, FetchOptions.NoData))
                    throw new CmException(
                        "FETCH_WITH_NO_DATA_NOT_SUPPORTED",
                        ResolveServer.ToDisplayString(dstRepInfo.Server));

                return replHandler.StartFetch(
                    srcRepInfo, srcBranchInfo,
                    dstRepInfo.Id, auth,
                    IsFetchOptionSet(options, FetchOptions.FetchAcls),
                    translationMode,
                    translationTable);
            }
        }

        /// <summary>
        /// True only when every bit of 'option' is set, so a combined flag needs all of its bits.
        /// </summary>
        static bool IsFetchOptionSet(
            FetchOptions options, FetchOptions option)
        {
            return (options & option) == option;
        }

        /// <summary>
        /// Contacts the server early so a rejected certificate fails here, not later while status
        /// is being polled.
        /// </summary>
        void ContactServerToForceSSLCertCheck(string server)
        {
            try
            {
                ReplHandler.ContactServer(server);
            }
            catch (Exception e)
            {
                // This call will throw an exception since the method
                // 'ContactServer' it's not defined in the target server
                // (if the target is 'cloud' is not implemented in the endpoint)
                // Just forget about it and leave
                if (NotSupportedMethod.IsNotSupportedMethodError(e))
                {
                    // Here we're just trying to force the check of a
                    // certificate through ServerCertificateValidation
                    // That way, if the certificate is not accepted by
                    // the client, the process will break in this point
                    // but not later, when the status message is checked
                    // When we force the check the certificate is stored
                    // in disk (if possible) and even if the importer
                    // doesn't implement 'ContactServer', the next time
                    // this certificate should be stored in disk and
                    // available for future calls.
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// Returns incoming and outgoing changesets from the point of view of the caller's
        /// requested direction.
        /// </summary>
        public PendingChangesets RunPreview(
            RepositoryInfo srcRepInfo, Guid srcBranch,
            RepositoryInfo dstRepInfo,
            Credentials auth,
            bool bFetch)
        {
            CheckNotSameRepository(srcRepInfo, dstRepInfo);

            PendingChangesets result;

            if (!bFetch)
            {
                // The query is always made by the local side, passing the remote repository as the
                // target.
                dstRepInfo = AdjustRepository(dstRepInfo);

                InitReplHandler(srcRepInfo.Server);

                result = ReplHandler.GetPendingChangesets(
                    srcRepInfo.Id, srcBranch,
                    dstRepInfo, auth);
            }
            else
            {
                srcRepInfo = AdjustRepository(srcRepInfo);

                InitReplHandler(dstRepInfo.Server);

                result = ReplHandler.GetPendingChangesets(
                    dstRepInfo.Id, srcBranch,
                    srcRepInfo, auth);

                // When doing a Fetch, the GetPendingChangesets method returns the
                // incoming/outgoing changesets exactly the same way as if it
                // was a Push. 
                // So here we need to swap both lists
                
                ChangesetInfo[] swap = result.Incoming;
                result.Incoming = result.Outgoing;
                result.Outgoing = swap;
            }

            return result;
        }

        /// <summary>
        /// Same name on servers that resolve as the same server counts as the same repository. An
        /// error status is set before throwing, so pollers see the failure.
        /// </summary>
        void CheckNotSameRepository(
            RepositoryInfo srcRepInfo, RepositoryInfo dstRepInfo)
        {
            if (srcRepInfo.Name == dstRepInfo.Name &&
                ServerLocator.Get().AreSameServer(srcRepInfo.Server, dstRepInfo.Server))
            {
                ReplicationStatus status = new ReplicationStatus();
                status.Status = EnumReplicationStatus.Error;
                SetStatus(status);
                throw new CmException("ERROR_CANT_REPLICATE_SAME_REPOSITORY");
            }
        }

        /// <summary>
        /// Clears the explicit resolved server. A "localhost" server is rewritten with the machine
        /// name so the remote end can reach it; for example, "localhost:8087" becomes
        /// "&lt;machine&gt;:8087". The result is a new object with that name pinned as resolved.
        /// </summary>
        RepositoryInfo AdjustRepository(RepositoryInfo repInfo)
        {
            // Note that we have to remove the resolved server from only
            // one of the servers in order to allow the local to do its job
            // so just static const servers should be specified in this case,
            // but not the local one
            repInfo.SetExplicitResolvedServer(null);

            // IndexOf is culture-sensitive and case-sensitive here, so "LOCALHOST" is not
            // rewritten.
            if (repInfo.Server.IndexOf("localhost") < 0)
                return repInfo;

            string newRepServer = repInfo.Server;
            newRepServer = newRepServer.Replace("localhost", CmEnvironment.MachineName);

            RepositoryInfo result = new RepositoryInfo(
                repInfo.Id, repInfo.Name, newRepServer, repInfo.GUID,
                repInfo.Type, repInfo.Owner);
            result.SetExplicitResolvedServer(newRepServer);
            return result;
        }
    }
}
