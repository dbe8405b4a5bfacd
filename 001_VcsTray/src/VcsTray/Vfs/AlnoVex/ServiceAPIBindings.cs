/*
 * Serves incoming RPC transactions for the virtual file system. Run takes each new transaction
 * from a dataflow source, and HandleTransaction lets the HandlerRouter pick a handler by the first
 * message's type. A handler that finishes inline has its transaction closed with
 * Command_TransactionComplete. A handler that sets OngoingTask has its transaction closed, or
 * failed with an Rpc.Error, when that task ends, and the task is tracked for Dispose. Request
 * paths are normalized and made relative to the virtualization root before they reach
 * PlasticFileSystem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using VcsTray.Vfs.AlnoVex.Shared;
using Virtualization;
using Virtualization.Services;
using Virtualization.Config;
using VcsTray.Vfs.AlnoVex.Logging;
using Rpc;
using VcsTray.Vfs.Writable.WinFsp;
using System.IO;
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;
using Google.Protobuf.WellKnownTypes;
using Google.Protobuf;
using PlasticGui;
using System.Net.Sockets;
using Codice.Utils;
using Codice.Client.BaseCommands;

namespace VcsTray.Vfs.AlnoVex
{
    class ServiceAPIBindings : IDisposable
    {
        /// <summary>
        /// Holds the HandleTaskResult tasks so that Dispose can wait for all of them.
        /// </summary>
        private ConcurrentBag<Task> m_ActiveTasks;
        private CancellationTokenSource m_CancelToken;

        private ILogger m_Log;
        private HandlerRouter m_MsgHandler;
        private PlasticFileSystem m_PlasticFS;
        private string m_Root;
        public ServiceAPIBindings(ILogger logger, PlasticFileSystem plasticFS, string virtualizationRoot)
        {
            m_Log = logger;
            m_CancelToken = new CancellationTokenSource();
            m_ActiveTasks = new ConcurrentBag<Task>();
            m_MsgHandler = new HandlerRouter();

            // Ping has an empty handler, so its transaction is only answered with the completion
            // message.
            m_MsgHandler.AddHandler<Service_PingRequest>(Handler_PingRequest);
            m_MsgHandler.AddHandler<ContentIdRequest>(Handler_ContentIdRequest);
            m_MsgHandler.AddHandler<PrefetchHintRequest>(Handler_PrefetchHintRequest);
            m_MsgHandler.AddHandler<Service_Status>(Handler_Status);
            m_PlasticFS = plasticFS;
            m_Root = virtualizationRoot;
        }
        private void Handler_Status(ServiceTransaction sTx)
        {
            // The read blocks this thread. Each status entry is sent back by casting the
            // transaction to ILogger; if the transaction does not implement it, the
            // InvalidCastException reaches HandleTransaction and becomes an Rpc.Error reply.
            var cmd = sTx.Tx.ReadAsync<Service_Status>(CancellationToken.None).Result;
            string fetchPath;
            PathUtil.AbsolutePathToWinFspPath(PathUtil.NormalizePath(cmd.Target), m_Root, out fetchPath);
            foreach (PlasticFileSystem.FileStatusEntry fse in m_PlasticFS.GetFileStatus(fetchPath, cmd.Recursive))
                ((ILogger)sTx.Tx).Log(fse.Status + " " + fse.Filename);
        }

        /// <summary>
        /// Replies with an empty PrefetchHintResponse as the acknowledgement, both for an empty
        /// request list and after prefetching finishes.
        /// </summary>
        private async Task PrefetchHintRequestAsync(ServiceTransaction sTx)
        {
            var cmd = sTx.Tx.ReadAsync<PrefetchHintRequest>(CancellationToken.None).Result;
            m_Log.Log($"Handling PrefetchHintRequest with {cmd.Requests.Count} requests. Paths Relative To: {cmd.PathsRelativeTo}");

            // An empty request list is acknowledged at once, without touching the file system.
            if (cmd.Requests.Count == 0)
            {
                await sTx.Tx.SendAsync(new PrefetchHintResponse()).ConfigureAwait(false);
                return;
            }

            // Copies the repeated protobuf field into the plain array that PrefetchPathsAsync
            // takes.
            string[] fetchList = new string[cmd.Requests.Count];
            for (int i = 0; i < fetchList.Length; i++)
            {
                fetchList[i] = cmd.Requests[i];
            }
            string rootPath;
            PathUtil.AbsolutePathToWinFspPath(PathUtil.NormalizePath(cmd.PathsRelativeTo), m_Root, out rootPath);
            await m_PlasticFS.PrefetchPathsAsync(rootPath, fetchList).ConfigureAwait(false);
            await sTx.Tx.SendAsync(new PrefetchHintResponse()).ConfigureAwait(false);
        }

        private void Handler_PrefetchHintRequest(ServiceTransaction sTx)
        {
            // Returns once the async work has started; HandleTransaction sees OngoingTask and
            // leaves completion to HandleTaskResult.
            sTx.OngoingTask = PrefetchHintRequestAsync(sTx);
        }

        /// <summary>
        /// Relative paths are first joined to inPathRelativeTo, then converted under root by
        /// PathUtil. An empty string means the conversion failed, for example a path outside root.
        /// </summary>
        static private string MakePathRootRelative(
            string root,
            string inPathRelativeTo,
            string inPath)
        {
            string itemPathAbs = inPath;

            if (!Path.IsPathRooted(itemPathAbs))
                itemPathAbs = Path.Combine(inPathRelativeTo, inPath);

            string itemPathRelative;
            if (PathUtil.AbsolutePathToWinFspPath(
                itemPathAbs,
                root,
                out itemPathRelative))
            {
                return itemPathRelative;
            }

            return string.Empty;
        }

        private void Handler_ContentIdRequest(ServiceTransaction sTx)
        {
            // Loops while the transaction still has input, answering every ContentIdRequest with
            // exactly one ContentIdResponse. lastRequest is read by checking again for input after
            // the current request is taken.
            while (sTx.Tx.OutputAvailableAsync(CancellationToken.None).Result)
            {
                ContentIdRequest request = sTx.Tx.ReadAsync<ContentIdRequest>(CancellationToken.None).Result;
                bool lastRequest = sTx.Tx.OutputAvailableAsync(CancellationToken.None).Result;

                ContentIdResponse cmd = new ContentIdResponse();
                // A request with no paths still gets an empty response, so replies stay paired
                // with requests.
                if (request.Requests.Count != 0)
                {
                    string relativePath = PathUtil.NormalizePath(request.PathsRelativeTo);
                    string[] fullRequests =
                        request.Requests.Select(
                            x =>
                                MakePathRootRelative(m_Root, relativePath, PathUtil.NormalizePath(x))).ToArray();

                    cmd.Ids.AddRange(m_PlasticFS.GetContentIDs(fullRequests));
                }
                sTx.Tx.SendAsync(cmd, lastRequest).Wait();
            }
        }

        /// <summary>
        /// Awaits a handler's task, then sends the completion message if the handler did not. A
        /// failure becomes an Rpc.Error unless the transaction already completed, and cancel or
        /// dispose errors while sending it are ignored.
        /// </summary>
        private async Task HandleTaskResult(IRPCTransaction tx , Task t)
        {
            try
            {
                await t.ConfigureAwait(false);
                if (!tx.HasCompleted)
                    await tx.SendAsync(new Command_TransactionComplete()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (tx.HasCompleted)
                    return;

                Rpc.Error err = new Rpc.Error();
                err.Details = "Unhandled exception: " + ex.Message;
                err.Code = Rpc.Error.Types.ErrorCode.Error;

                try
                {
                    await tx.SendAsync(err).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Covers exceptions thrown synchronously by dispatch or by an inline handler. Each one is
        /// logged when log is non-null and answered with an Rpc.Error.
        /// </summary>
        private void HandleTransaction(NewTransactionRequest req , ILogger log)
        {
            try
            {
                ServiceTransaction sTx = new ServiceTransaction();
                sTx.FirstMessage = req.FirstMessage;
                sTx.Tx = req.Tx;
                m_MsgHandler.Dispatch(sTx);
                
                if (sTx.OngoingTask != null)
                {
                    m_ActiveTasks.Add(HandleTaskResult(req.Tx, sTx.OngoingTask));
                }
                else 
                {
                    // The HasCompleted check keeps a second completion message from being sent.
                    if (!sTx.Tx.HasCompleted )
                        sTx.Tx.SendAsync(new Command_TransactionComplete()).Wait();
                }
            }
            catch (Exception ex)
            {
                if (req.Tx.HasCompleted)
                    return;

                Rpc.Error err = new Rpc.Error();
                err.Details = "Unhandled exception: " + ex.Message;
                err.Code = Rpc.Error.Types.ErrorCode.Error;

                if (log != null)
                    log.Error(ex, ex.Message);

                try
                {
                    // Task.WaitAny waits for the send but does not rethrow a fault from it.
                    Task.WaitAny( req.Tx.SendAsync(err));
                }
                catch (OperationCanceledException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        void Handler_PingRequest(ServiceTransaction tx)
        {

        }

        /// <summary>
        /// Blocks the calling thread. Cancelling the token makes Receive throw
        /// OperationCanceledException, which ends the loop, and transactions are handled one at a
        /// time in arrival order.
        /// </summary>
        public void Run(ISourceBlock<NewTransactionRequest> incomingTransactions , ILogger log , CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    NewTransactionRequest itx = incomingTransactions.Receive(token);
                    HandleTransaction(itx , log);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Nulling m_ActiveTasks makes repeated calls return early. After cancelling, it blocks
        /// until every tracked handler task has finished.
        /// </summary>
        public void Dispose()
        {
            if (m_ActiveTasks == null)
                return;
            m_CancelToken.Cancel();
            Task.WhenAll(m_ActiveTasks.ToArray()).Wait();
            m_ActiveTasks = null;
        }
    }
}
