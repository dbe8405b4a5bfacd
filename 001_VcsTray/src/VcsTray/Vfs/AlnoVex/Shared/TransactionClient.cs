using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Rpc;
using Virtualization.Config;
using VcsTray.Vfs.AlnoVex.Logging;

namespace VcsTray.Vfs.AlnoVex.Shared
{
    public class ConnectionUnavaialbleException : Exception
    {
        public ConnectionUnavaialbleException() { }
    }

    public static class ITransactionExtensions
    {

        //Reads a message and returns a typed message. Any error messages are thrown as exceptions
        public static async Task<T> ReadAsync<T>(this IRPCTransaction tx, CancellationToken token) where T: Google.Protobuf.IMessage, new()
        {
            // The ConnectionUnavaialbleException type name is used as it stands by callers, so
            // renaming it is a breaking change.
            var response = await tx.ReadAsync(token);
            // A payload of the expected type wins; an Error payload becomes an exception with its
            // details.
            if (response.TryUnpack(out T result))
                return result;
            if (response.TryUnpack(out Error error))
                throw new Exception("Unexpected Error Message Received: " + error.Details);
            
            //if the desired T fails unpack, break and throw an exception
            var parsedResult = response.Unpack<T>();
            return parsedResult;
        }
        



    }
    
    
    internal class TransactionUtility
    {
        //Message bodies are read in pieces of this size, so memory grows only as data actually arrives
        private const int ReadChunkSize = 81920;

        /// <summary>
        /// Utility function reads count bytes from a stream into dest[]
        /// </summary>
        public static async Task<bool> ReadBytesAsync(Stream stream, byte[] dest, CancellationToken token)
        {
            int bytesRead = 0;

            // Loops because a stream read may return fewer bytes than asked; an empty dest returns
            // true at once.
            while (bytesRead != dest.Length)
            {
                //ReadAsync will throw if the item is disposed, especially if
                //during the Read. This can occur for example becausethe TransactionSession is disposed
                //As Tx's are created to accommodate incoming messages
                //The intended behavior is to simply return false
                try
                {
                    var thisRead = await stream.ReadAsync(dest, bytesRead, dest.Length - bytesRead, token).ConfigureAwait(false);

                    if (thisRead == 0)
                        return false; //Read shouldn't return 0 except when the stream closes

                    bytesRead += thisRead;
                }
                catch(ObjectDisposedException)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Utility function that will read a complete message from the stream, and returns it as a raw byte array
        /// </summary>
        public static async Task<byte[]> ReadRawMessageAsync(Stream stream, CancellationToken token)
        {
            byte[] sizeBytes = new byte[4];
            if (!await ReadBytesAsync(stream, sizeBytes, token).ConfigureAwait(false))
                return null;
            
            // The 4-byte length prefix uses BitConverter byte order, so both ends must share
            // endianness; SendAsync writes it with BinaryWriter, which is little-endian.
            uint size = BitConverter.ToUInt32(sizeBytes, 0);
            // Sizes above int.MaxValue are treated as a corrupt stream; a size of 0 yields an
            // empty message.
            if (size > int.MaxValue)
                return null;

            var message = new MemoryStream();
            // Example: a 200000-byte body is read as 81920, 81920, then a final 36160-byte chunk.
            byte[] chunk = new byte[Math.Min((int)size, ReadChunkSize)];
            uint remaining = size;
            while (remaining > 0)
            {
                // Shrinks the last chunk so reading never consumes bytes that belong to the next
                // message.
                if (remaining < (uint)chunk.Length)
                    chunk = new byte[remaining];

                if (!await ReadBytesAsync(stream, chunk, token).ConfigureAwait(false))
                    return null;

                message.Write(chunk, 0, chunk.Length);
                remaining -= (uint)chunk.Length;
            }

            return message.ToArray();

        }
        
    }
    
    /// <summary>
    /// Represents a request received by a server, this request includes the first generic message, and a transaction
    /// to send additional messages to the remote client.
    /// </summary>
    public class NewTransactionRequest
    {
        /// <summary>
        /// Contents of the very first message sent from the remote client. Session will only unpack the outermost payload
        /// but can support multiple levels.
        /// </summary>
        public Any       FirstMessage { get; set; }
        /// <summary>
        /// Instance of the <see cref="IRPCTransaction"/> that allows continued communication with the remote client
        /// </summary>
        public IRPCTransaction   Tx { get; set; }
    }
    
    
                
    /// <summary>
    /// Handles communication with one remote client. Supports multiple simultaneous clients, and will handle multiple
    /// simultaneous requests from a single client. This handler listens for incoming messages, posts new
    /// <see cref="Transaction"/> in response to new requests, and shuttles traffic to and from the associated tx.
    /// </summary>
    internal class TransactionSession : IDisposable
    {
        private NetworkStream m_Stream;
        private Task m_LastWrite = Task.CompletedTask;
        private TcpClient m_TcpClient;

        public int ActivityCounter => m_ActivityCounter;
        public int ActiveTransactions => m_RouterTable.Count;

        /// <summary>
        /// <see cref="ActivityCounter"/> tracks a running total number of messages; this is a useful metric for
        /// detecting lockups, and can be sorted to quantify activity in a session before it stopped. Underlying value
        /// overflows without warning, but is also a useful metric that the Session is functional. 
        /// </summary>
        private int m_ActivityCounter;

        /// <summary>
        /// Task object representing the read handler.
        /// </summary>
        public Task Completion => m_ReadTask;
        private Task m_ReadTask;

        /// <summary>
        /// Internal cancellation source, which may cancel due to server-side request,
        /// So it must be linked to the <see cref="CancellationToken"/> supplied to the
        /// <see cref="TransactionSession"/> constructor
        /// </summary>
        private CancellationTokenSource m_InternalCancellationSource;
        
        //We need to synchronize shutdown/disposal of the underlying TcpClient to support sending a failure reply
        //to requests received after the handler finished execution
        private ReaderWriterLock m_SessionLock = new ReaderWriterLock();

        
        int m_RollingTxId = 0;
        
        //Sends new requests to an external listener, so they can select a reply and send it to the RPC
        private ITargetBlock<NewTransactionRequest>m_IncomingTransactionTarget;
        
        /// <summary>
        /// Contains all open transactions. Their unique ID is used to lookup inbound messages.
        /// </summary>
        private ConcurrentDictionary<uint, Transaction> m_RouterTable = new ConcurrentDictionary<uint, Transaction>();
        /// <summary>
        /// Outbound sends go through the session; inbound messages arrive in PendingMessages,
        /// routed by Id.
        /// </summary>
        private class Transaction: IRPCTransaction, ILogger
        {
            //Contains messages for a specific transaction
            public BufferBlock<Any> PendingMessages { get; private set; }
            public Task  HandlingTask { get; set; }
            TransactionSession m_Session { get; set; }
            public uint Id { get; private set; }
            
            //When enabled, log entries are sent back to the remote side over this transaction
            public bool LoggingEnabled { get; private set; }
            public bool HasCompleted {get; private set;}
            
            //Represents a transaction that originated from the remote side.
            //Such transactions should be cleaned up by their handler, as their is not a corresponding task
            public bool CreatedFromRemoteRequest {get; private set;}
            public Transaction(TransactionSession session, uint txId, bool createdFromRemoteRequest, bool loggingEnabled)
            {
                Id = txId;
                m_Session = session;
                PendingMessages = new BufferBlock<Any>();
                LoggingEnabled = loggingEnabled;
                HasCompleted = false;
                CreatedFromRemoteRequest = createdFromRemoteRequest;
            }

            public Task<Any> ReadAsync(CancellationToken token)
            {
                return PendingMessages.ReceiveAsync(token);
            }

            public Task<bool> OutputAvailableAsync(CancellationToken token)
            {
                return PendingMessages.OutputAvailableAsync(token);
            }

            public Task SendAsync(IMessage message, bool continues, CancellationToken token)
            {
                if (HasCompleted)
                {
                    throw new Exception("Cannot send message because a final message has already been sent " +
                                        Id);
                }

                // The first send with continues false marks the transaction final, and any later
                // send throws.
                HasCompleted = !continues;
                return m_Session.SendAsync(this, message, continues, token);
            }

            public void Log(LogEntry entry)
            {
                if (LoggingEnabled)
                {
                    var logMessage = new Command_TransactionLog();
                    logMessage.Message = entry.ToString();
                    // Blocks until the log segment is written, keeping log lines ordered ahead of
                    // later replies.
                    SendAsync(logMessage, true, CancellationToken.None).Wait();
                }
            }

        }
        
        /// <summary>
        /// Creates a new session from a connected <see cref="TcpClient"/>
        /// </summary>
        /// <param name="client">The TcpClient, must be actively connected</param>
        /// <param name="token">If cancelled, the session will dispose</param>
        /// <param name="newTransactionBlock">Session will post <see cref="NewTransactionRequest"/> objects to this block</param>
        /// <remark>
        /// <see cref="TransactionSession.Completion"/> will provide a task that captures session errors, if disposal occurs.
        /// Exceptions do not terminate the complete object. State is consistent following those errors, but outstanding
        /// transactions will wait indefinitely.
        /// </remark>
        public TransactionSession(TcpClient client, CancellationToken token, ITargetBlock<NewTransactionRequest> newTransactionBlock)
        {
            m_IncomingTransactionTarget = newTransactionBlock;
            m_InternalCancellationSource = new CancellationTokenSource();
            // Either the caller's token or Dispose cancels this linked token, and both paths tear
            // down the TcpClient.
            var eitherToken = CancellationTokenSource.CreateLinkedTokenSource(token, m_InternalCancellationSource.Token);
            
            m_TcpClient = client;
            eitherToken.Token.Register(() => DisposeTcpClient());

            m_Stream = client.GetStream();

            //If the read thread exits because an error is found, clean up the client
            m_ReadTask = ReadTask(m_Stream, eitherToken.Token).ContinueWith(x => { DisposeTcpClient(); return x; }).Unwrap();

        }

        /// <summary>
        /// Disposes the m_TcpClient, and sets it to null.
        /// Any live objects will only fail when they attempt to utilize the client 
        /// </summary>
        private void DisposeTcpClient()
        {
            // The writer lock waits for any reader currently creating or registering a
            // transaction, so none is added after the table is cleared.
            m_SessionLock.AcquireWriterLock(-1);

            // Exchange makes disposal happen once, whether triggered by cancellation or by the
            // read loop ending.
            TcpClient toDispose = Interlocked.Exchange(ref m_TcpClient, null);
            if (toDispose != null)
            {
                toDispose.Dispose();
                //Finish all running tasks
                foreach (var tx in m_RouterTable)
                {
                    // Completing each buffer ends the OutputAvailableAsync loops of waiting
                    // readers instead of leaving them blocked.
                    tx.Value.PendingMessages.Complete();
                }
                m_RouterTable.Clear();
            }

            m_SessionLock.ReleaseLock();
        }

        public bool IsConnected => m_TcpClient != null;

        /// <summary>
        /// Runs a persistent ReadAsync thread that handles routing incoming messages to their destined recipiant.
        /// After a message is fully read, it will examine the Message ID and determine whether it belongs to an
        /// existing transaction, or if it represents a new transaction.
        /// </summary>
        private async Task ReadTask(NetworkStream stream, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // Null means the stream closed, was disposed, or sent an oversized length; all of
                // these end the session.
                var bytes = await TransactionUtility.ReadRawMessageAsync(stream, token).ConfigureAwait(false);

                //Invalid stream state - set outside while, as token might close any time, as could socket
                if (bytes == null)
                {
                    break;
                }
                
                //Count this unique activity
                Interlocked.Increment(ref m_ActivityCounter);
                
                var segment = Segment.Parser.ParseFrom(bytes);
                var payload = segment.Payload;

                //If the inbound message doesn't match with an existing Tx, handoff to the server for posting in a new transaction
                if (!m_RouterTable.ContainsKey(segment.Id))
                {
                    m_SessionLock.AcquireReaderLock(-1);
                    //If the client is null, the session was disposed
                    if (m_TcpClient != null)
                    {
                        //Build a new message, add it to the table, and post it to the handler
                        var request = new NewTransactionRequest();
                        //Wrapped commands ask for log output to be sent back over the transaction
                        bool logging = segment.Payload.TryUnpack(out CommandWrapper wrapper);
                        if (logging)
                            payload = wrapper.Cmd;
                        var newTx   = new Transaction(this, segment.Id, true, logging);
                        request.Tx  = newTx;
                        request.FirstMessage = payload;
                        
                        m_RouterTable.TryAdd(newTx.Id, newTx);
                        // The first message is both handed to the handler in the request and
                        // posted to the transaction's buffer below.
                        m_IncomingTransactionTarget.Post(request);
                    }

                    m_SessionLock.ReleaseReaderLock();
                }
                
                //Post the updated message to the Tx
                if (m_RouterTable.TryGetValue(segment.Id, out var tx))
                {
                    tx.PendingMessages.Post(payload);

                    // A final inbound segment removes the transaction and completes its buffer, so
                    // readers see the end after draining it.
                    if (!segment.Continues)
                    {
                        m_RouterTable.TryRemove(segment.Id, out _);
                        tx.PendingMessages.Complete();
                    }
                }
            }
        }

        /// <summary>
        /// Sends a message on a transaction. Ordering is enforced based on the lock order on the generating
        /// Transaction object and the message to send.
        /// </summary>
        private Task SendAsync(Transaction tx, IMessage message, bool continues, CancellationToken token)
        {
            var segment = new Segment();
            segment.Payload = Any.Pack(message);
            segment.Continues = continues;
            segment.Id = tx.Id;

            //Construct the size prefixed byte array blobs
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            // Writes a 4-byte placeholder, then overwrites it with the body length once the
            // segment size is known.
            bw.Write(0U); //Padding for the size
            segment.WriteTo(ms);
            // Example: a 30-byte segment leaves Position at 34, so 30 is written as the prefix.
            uint msgLength = (uint)ms.Position - 4;
            ms.Position = 0;
            bw.Write(msgLength); //Size of the message

            var segBytes = ms.ToArray();

            //This lock holds write ordering in-place
            Task retTask;
            // Each WriteAsync starts only once the one before it has finished, so whole frames go
            // out one after another, in the order their sends began.
            lock (this)
            {
                retTask = m_LastWrite = m_LastWrite.ContinueWith(
                    _ => m_Stream.WriteAsync(segBytes, 0, segBytes.Length, token),
                    TaskScheduler.Default).Unwrap();
            }
            
            //Transactions created from remote requests are removed once their final message is sent
            if (tx.CreatedFromRemoteRequest && tx.HasCompleted)
            {
                m_RouterTable.TryRemove(tx.Id, out _);
            }
            
            //Count this unique activity
            Interlocked.Increment(ref m_ActivityCounter);
            return retTask;

        }
        
        /// <summary>
        /// Creates a new local transaction that uses the open channel to communicate with the remote endpoint
        /// </summary>
        public IRPCTransaction CreateTransaction()
        {
            m_SessionLock.AcquireReaderLock(-1);
            // Ids start at 1 and increase; the int wraps around to a uint on overflow.
            var txId = (uint) Interlocked.Increment(ref m_RollingTxId);
            var tx   = new Transaction(this, txId, false, false);
            m_RouterTable.TryAdd(txId, tx);
            m_SessionLock.ReleaseReaderLock();
            return tx;
        }

        public void Dispose()
        {
            // Dispose cancels only the internal source; the caller's token is unaffected.
            m_InternalCancellationSource.Cancel();
            Task.WaitAny(m_ReadTask);
        }

        
    }
}
