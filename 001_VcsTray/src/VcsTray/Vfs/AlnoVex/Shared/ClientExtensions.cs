/*
 * Client-side helpers for talking to the virtualization tracking service over the transaction RPC
 * layer. VirtualClient is a TransactionClient whose settings differ from the shared defaults only
 * in the handshake name, and CreateConnection connects one to a localhost port synchronously. Each
 * VirtualTx extension opens a fresh transaction, sends one or more protobuf requests on it, and
 * reads replies from that same transaction. Single-reply calls go through SingleRequest, whose
 * typed ReadAsync throws when an Error arrives instead of the expected type. Streaming calls loop
 * on OutputAvailableAsync and concatenate every response. The synchronous overloads block on the
 * async ones with Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Virtualization;
using Virtualization.Diagnostics;
using Virtualization.Services;
using Virtualization.Config;
using VcsTray.Vfs.AlnoVex.Logging;
using Rpc;

namespace VcsTray.Vfs.AlnoVex.Shared
{
    /// <summary>
    /// Represents a connection to a VirtualTrackingService instance
    /// </summary>
    public class VirtualClient : TransactionClient
    {
        public VirtualClient() : base(DefaultSettings) { }
        
        private static TransactionClientSettings DefaultSettings
        {
            get
            {
                var defaults = TransactionClientSettings.Defaults;
                // Only the handshake name is changed; a TransactionServer accepts a connection
                // only when the handshake bytes exactly match the ones built from its own name, so
                // this value decides which servers will accept this client.
                defaults.HandshakeName = "UNITY_VIRTUAL";
                return defaults;
            }
        }
    }
    
    /// <summary>
    /// Contains extentions that support communication with a VirtualTracker
    /// </summary>
    public static class VirtualTx
    {
        /// <summary>
        /// Creates a new VirtualClient connection to the specified port
        /// </summary>
        public static VirtualClient CreateConnection(int port)
        {
            var client = new VirtualClient();
            try
            {
                // Wait blocks until the connect finishes, and a failure surfaces as an
                // AggregateException; the client is disposed before rethrowing, so callers only
                // ever receive a client whose connect succeeded.
                client.ConnectAsync("localhost", port).Wait();
            }
            catch
            {
                client.Dispose();
                throw;
            }

            return client;
        }

        /// <summary>
        /// Sends a message to the server, writes any log message to the logger
        /// </summary>
        public static async Task<bool> SendMessageLogOutputAsync(this VirtualClient client, IMessage msg, ILogger logger, CancellationToken token)
        {
            var tx = await client.CreateTransactionAsync(token).ConfigureAwait(false);

            //Wrap the message if it needs wrapping
            if (!(msg is CommandWrapper))
            {
                // Wrapping in CommandWrapper is what turns on logging for the transaction: the
                // receiving session unwraps it and sends Command_TransactionLog messages back over
                // the transaction, which the loop below forwards to the logger.
                var wrap = new CommandWrapper();
                wrap.Cmd = Any.Pack(msg);
                msg = wrap;
            }
            
            await tx.SendAsync(msg, false, token).ConfigureAwait(false);
            // Replies are handled until a terminal one: TransactionComplete returns true, Error is
            // logged and returns false, and log entries keep the loop going. Any other message
            // type, or the buffer completing without a TransactionComplete, ends with false.
            while (await tx.OutputAvailableAsync(token).ConfigureAwait(false))
            {
                var rMsg = await tx.ReadAsync(token).ConfigureAwait(false);
                //Successful completion
                if(rMsg.Is(Command_TransactionComplete.Descriptor))
                    return true;
                
                if (rMsg.Is(Command_TransactionLog.Descriptor))
                {
                    var cmd = rMsg.Unpack<Command_TransactionLog>();
                    // logger may be null; log messages are then still read off the transaction but
                    // dropped.
                    logger?.Log(cmd.Message);
                    continue;
                }

                if(rMsg.Is(Error.Descriptor))
                {
                    var cmd = rMsg.Unpack<Error>();
                    logger?.Log(LoggingEventType.Error, cmd.Details);
                    return false;
                }

                break;
            }

            return false;
        }
        
        /// <summary>
        /// Sends a message to the server, writes any log message to the logger
        /// </summary>
        public static bool SendMessageLogOutput(this VirtualClient client, IMessage msg, ILogger logger)
            => SendMessageLogOutputAsync(client, msg, logger, CancellationToken.None).Result;


        /// <summary>
        /// Creates a transaction, writes a message, and returns the parsed response
        /// </summary>
        public static async Task<T> SingleRequest<T>(this VirtualClient client, IMessage msg, CancellationToken token)
            where T : Google.Protobuf.IMessage, new()
        {
            var tx = await client.CreateTransactionAsync(token).ConfigureAwait(false);
            // The request is sent as the final message (continues false), and exactly one reply is
            // read; ReadAsync<T> throws if that reply is an Error or cannot be unpacked as T.
            await tx.SendAsync(msg, false, token).ConfigureAwait(false);

            return await tx.ReadAsync<T>(token).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Creates a transaction, writes a message, and returns the parsed response
        /// </summary>
        public static Task<T> SingleRequest<T>(this VirtualClient client, IMessage msg)
            where T : Google.Protobuf.IMessage, new()
        {
            return client.SingleRequest<T>(msg, CancellationToken.None);
        }
        

        /// <summary>
        /// Queries the server for the supported set of command handlers, Vfs roots
        /// </summary>
        public static async Task<ProviderEntry[]> GetRootsAsync(this VirtualClient client, CancellationToken token)
        {
            var msg = new Providers_ListRequest();
            var response = await client.SingleRequest<Providers_ListResponse>(msg, token).ConfigureAwait(false);
            return response.Providers.ToArray();
        }
        
        /// <summary>
        /// Queries the server for the supported set of command handlers, Vfs roots
        /// </summary>
        public static  Task<ProviderEntry[]> GetRootsAsync(this VirtualClient client)
        {
            return client.GetRootsAsync(CancellationToken.None);
        }

        /// <summary>
        /// Queries the server info
        /// </summary>
        public static Task<Service_InfoResponse> GetServerInfoAsync(this VirtualClient client)
        {
            return client.SingleRequest<Service_InfoResponse>(new Service_InfoRequest());
        }

        /// <summary>
        /// Commands the virtualization service to restart, the returned value represents the client connection closing
        /// </summary>
        public static Task RestartServiceAsync(this VirtualClient client)
        {
            // The reply is read as Command_TransactionComplete, so an Error or any other reply
            // type makes the returned task fault.
            return client.SingleRequest<Command_TransactionComplete>(new Service_Restart());
        }
        
        /// <summary>
        /// Wraps a message in a <see cref="ProviderMessage"/> that routes to the correct provider based on the
        /// supplied root key
        /// </summary>
        public static ProviderMessage CreateProviderMessage(string root, IMessage message)
        {
            var msg = new ProviderMessage();
            msg.Root = root;
            // Root is the key used to pick the provider; packing into Any lets any request type
            // ride inside the same envelope.
            msg.Message = Any.Pack(message);
            return msg;
        }


        public static Task<Command_HeadRevisionResponse> GetHeadChangelist(this VirtualClient client, string path)
        {
            var req = new Command_HeadRevisionRequest();
            req.Directory = path;
            return client.SingleRequest<Command_HeadRevisionResponse>(req);
        }

        public static Task<StatusSummaryResponse> GetSummaryAsync(this VirtualClient client, string root)
        {
            var msg = new StatusSummaryRequest();
            msg.Root = root;
            return client.SingleRequest<StatusSummaryResponse>(msg);
        }

        public static Task<FileStatusEntry[]> GetFileStatusAsync(this VirtualClient client, string pathsRelativeTo, params string[] paths)
        {
            return GetFileStatusAsync(client, CancellationToken.None, pathsRelativeTo, paths);
        }

        public static async Task<FileStatusEntry[]> GetFileStatusAsync(this VirtualClient client, CancellationToken token, string pathsRelativeTo, params string[] paths)
        {
            var results = new List<FileStatusEntry>();
            var tx = await client.CreateTransactionAsync(token).ConfigureAwait(false);

            var req = new FileStatusRequest();
            req.PathsRelativeTo = pathsRelativeTo;
            req.Paths.AddRange(paths);
            await tx.SendAsync(req, false, token).ConfigureAwait(false);

            // The answer may be split over several FileStatusResponse messages; the loop ends when
            // the transaction's buffer completes, which happens once a segment not marked as
            // continuing arrives or the session is torn down.
            while (await tx.OutputAvailableAsync(token).ConfigureAwait(false))
            {
                // Every reply must be a FileStatusResponse; an Error reply throws here and
                // abandons the results gathered so far.
                var response = await tx.ReadAsync<FileStatusResponse>(token).ConfigureAwait(false);
                results.AddRange(response.Files);
            }
            return results.ToArray();
        }

        public static async Task<DataStoreStatusEntry[][]> EnumerateDataStoreAsync(this VirtualClient client, CancellationToken token, string virtualRoot, params string[] relativePaths)
        {
            var tx = await client.CreateTransactionAsync(token).ConfigureAwait(false);
            var result = new List<DataStoreStatusEntry[]>();
            
            var req = new DataStoreEnumerateRequest();
            req.Root = virtualRoot;
            req.Paths.AddRange(relativePaths);
            
            await tx.SendAsync(req, false, token).ConfigureAwait(false);
            
            while (await tx.OutputAvailableAsync(token).ConfigureAwait(false))
            {
                var response = await tx.ReadAsync<DataStoreEnumerateResponse>(token).ConfigureAwait(false);
                
                // Each result list becomes one inner array, appended in arrival order, so the
                // outer array has one entry per list returned across all responses rather than one
                // per requested path.
                foreach(var list in response.Results)
                    result.Add(list.Items.ToArray());
            }
            return result.ToArray();
        }
        
        /// <summary>
        /// Gets the ContentIDs for the specified paths
        /// </summary>
        public static async Task<string[]> GetContentIDsAsync(this VirtualClient client, string[] filenames, string pathsRelativeTo = null, int requestsPerSegment = 2)
        {
            var results = new List<string>(filenames.Length);
            if (filenames.Length == 0)
                return results.ToArray();
            var tx = await client.CreateTransactionAsync(CancellationToken.None).ConfigureAwait(false);

            // Ceiling division: with 5 filenames and 2 per segment, (5 + 2 - 1) / 2 = 3 segments.
            var totalSegmentCount = (filenames.Length + requestsPerSegment - 1) / requestsPerSegment;
            for (int i = 0; i < totalSegmentCount; i++)
            {
                //Create segmented requests
                var offset = i * requestsPerSegment;
                // The last segment may be short: for 5 files the third segment starts at offset 4
                // and takes min(5 - 4, 2) = 1 name.
                var requestsInSegment = Math.Min(filenames.Length - offset, requestsPerSegment);

                var req = new ContentIdRequest();
                // Protobuf string fields reject null, so a missing base path is sent as an empty
                // string.
                req.PathsRelativeTo = pathsRelativeTo == null ? string.Empty : pathsRelativeTo;
                // ArraySegment views the caller's array without copying, so each request carries
                // just its slice of names.
                req.Requests.AddRange(new ArraySegment<string>(filenames, offset, requestsInSegment));
                // Only the last segment is final; an empty filenames array returns before any
                // transaction is created.
                bool continues = !(i == totalSegmentCount - 1);
                await tx.SendAsync(req, continues, CancellationToken.None).ConfigureAwait(false);
            }
            
            // All segments go out before any reply is read; ids are appended in response order,
            // and the result length follows what the server returns, not filenames.Length.
            while (await tx.OutputAvailableAsync(CancellationToken.None).ConfigureAwait(false))
            {
                var response = await tx.ReadAsync<ContentIdResponse>(CancellationToken.None).ConfigureAwait(false);
                results.AddRange(response.Ids);
            }

            return results.ToArray();
        }

        public static async Task PrefetchHintRequestAsync(this VirtualClient client, string pathsRelativeTo, string[] requests)
        {
            var tx = await client.CreateTransactionAsync(CancellationToken.None).ConfigureAwait(false);
            var msg = new PrefetchHintRequest();
            msg.PathsRelativeTo = pathsRelativeTo;
            msg.Requests.AddRange(requests);
            await tx.SendAsync(msg, false, CancellationToken.None).ConfigureAwait(false);
            // The reply is awaited to wait for the server and to raise an Error reply as an
            // exception; its contents are discarded.
            await tx.ReadAsync<PrefetchHintResponse>(CancellationToken.None).ConfigureAwait(false);
        }
    }
}
