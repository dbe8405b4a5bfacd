/*
 * Serves one client connection of the binary protocol. A network thread waits for data on the
 * socket, and its callback queues ProcessMethodCall on a worker pool, which handles one whole
 * request. Once the stub has read the request arguments, the network thread is asked to listen
 * again. On the first request the code optionally wraps the stream in TLS, stacks a buffered
 * stream and negotiates capabilities and protocol version. It then reads the client's call context
 * once and checks allow and deny rules. After that, each request reads a method id, applies any
 * call-context changes, runs the matching stub and writes either its response or a serialized
 * exception. mLock and the volatile flags coordinate the threads, so a close asked for by another
 * thread takes effect when the running request ends.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Server.Stubs;
using PlasticPipe.Server;

namespace PlasticPipe.PlasticProtocol.Server
{
    /// <summary>
    /// Implements three interfaces so that the connection list can report on and close the
    /// connection, the network thread can start a receive on it, and the worker pool can check
    /// liveness and identify it.
    /// </summary>
    public class ConnectionFromClient :
        ConnectionFromClientList.IConnection,
        NetworkThread.IConnectionFromClient,
        WorkerThreadPool.IConnectionFromClient
    {
        #region public

        /// <summary>
        /// Consulted once per connection, right after the first call context is read; a false
        /// result closes the connection without sending any reply.
        /// </summary>
        public interface ICheckNetworkAllowList
        {
            bool Allowed(string clientAddress, string user, string organization);
        }

        /// <summary>
        /// Consulted right after the allow list with the user from the call context, or an empty
        /// string when none came; a true result closes the connection.
        /// </summary>
        public interface IDenyAccessToUser
        {
            bool DenyAccessToUser(string user);
        }

        /// <summary>
        /// Maps a method id to the stub that reads the arguments, runs the call and builds the
        /// response; a null result makes DoFindStub throw MethodNotFoundException.
        /// </summary>
        public interface IStubList
        {
            IStub FindStub(PlasticMethods method);
        }

        /// <summary>
        /// Production factory: it starts at CURRENT_PROTOCOL_VERSION, which negotiation may change
        /// later, and passes a null creator so the default call-context message creator stays in
        /// place.
        /// </summary>
        public static ConnectionFromClient Create(
            IServerSideSocket socket,
            IStubList stubList,
            FlexibleBufferPool lz4BufferPool,
            ICheckNetworkAllowList checkNetworkAllowList,
            IDenyAccessToUser denyAccessToUser)
        {
            return new ConnectionFromClient(CURRENT_PROTOCOL_VERSION, socket,
                stubList, null, lz4BufferPool,
                checkNetworkAllowList, denyAccessToUser);
        }

        /// <summary>
        /// Shorthand for the four-argument test factory that keeps the default call-context
        /// creator.
        /// </summary>
        public static ConnectionFromClient CreateForTesting(
            byte protocolVersion,
            IStubList stubList,
            FlexibleBufferPool lz4BufferPool)
        {
            return CreateForTesting(
                protocolVersion,
                stubList,
                null,
                lz4BufferPool);
        }

        /// <summary>
        /// Test connections have no socket, so the constructor numbers them from a shared counter.
        /// mUnitTesting makes LaunchReceiveAsync do nothing and makes EnqueueWorkInThreadPool run
        /// the request inline.
        /// </summary>
        public static ConnectionFromClient CreateForTesting(
            byte protocolVersion,
            IStubList stubList,
            ICallCtxMsgObjCreator ctxMsgCreator,
            FlexibleBufferPool lz4BufferPool)
        {
            ConnectionFromClient result =
                new ConnectionFromClient(
                    protocolVersion,
                    null,
                    stubList,
                    ctxMsgCreator,
                    lz4BufferPool,
                    null,
                    null);

            result.mUnitTesting = true;

            if (ctxMsgCreator != null)
                result.mCtxMsgCreator = ctxMsgCreator;

            return result;
        }

         /// <summary>
         /// Builds a normal test connection and also registers a callback. ReadFinished.Notify
         /// calls it after relaunching the receive, so a test can see when the stub finished
         /// reading the request.
         /// </summary>
         public static ConnectionFromClient CreateForTestingWithReadFinished(
             byte protocolVersion,
             IStubList stubList,
             IStubReadFinished notifyReadFinished)
         {
             ConnectionFromClient result =
             ConnectionFromClient.CreateForTesting(
                 protocolVersion,
                 stubList,
                 null,
                 null);

             result.mNotifyReadFinishedForTesting = notifyReadFinished;

             return result;
         }

        /// <summary>
        /// Production entry point. mReader and mWriter are still null here, which is what
        /// FirstRequest detects, so TLS and buffering are set up later on a worker thread from the
        /// stream and certificate stored here.
        /// </summary>
        public void BeginProcessMessages(X509Certificate cert)
        {
            ConnectionFromClientList.Add(this);
            StreamStack st = mSocket.CreateNetworkStream();
            mCapabilityNegotiationData = new CapabilityNegotiationData();
            mCapabilityNegotiationData.Cert = cert;
            mCapabilityNegotiationData.St = st;
            // Only queues the connection on the network thread; nothing is read on the calling
            // thread.
            LaunchReceiveAsync();
        }

        /// <summary>
        /// Test entry that supplies a ready-made reader and writer, so FirstRequest is false and no
        /// TLS or buffered stream is stacked. Negotiation data and the stored context are reset
        /// only on the first call or when bRestartNegotiation asks for it.
        /// </summary>
        public void BeginProcessMessagesFromTesting(
            PlasticBinaryReader reader,
            PlasticBinaryWriter writer,
            bool bRestartNegotiation)
        {
            ConnectionFromClientList.Add(this);

            if ((mReader == null)|| bRestartNegotiation)
            {
                mCapabilityNegotiationData = new CapabilityNegotiationData();
                mInitialCmCallContext = null;
            }

            mReader = reader;
            mWriter = writer;
            // Runs exactly one request, synchronously, on the calling thread.
            ProcessMethodCall();
        }

        /// <summary>
        /// Test entry over a raw stream. A new stream resets the reader, writer, negotiation data
        /// and call context. Passing the same stream again continues the session where the previous
        /// request left it.
        /// </summary>
        public void BeginProcessMessagesFromTesting(
            StreamStack st,
            X509Certificate cert,
            CapabilityNegotiation.IEnforceSslForClient enforceSsl)
        {
            ConnectionFromClientList.Add(this);

            // Reference comparison: only a different stream object counts as a new session.
            if (mPreviousTestStream != st)
            {
                mReader = new PlasticBinaryReader(st);
                mWriter = new PlasticBinaryWriter(st);
                mCapabilityNegotiationData = new CapabilityNegotiationData();
                mCapabilityNegotiationData.St = st;
                mCapabilityNegotiationData.Cert = cert;
                mCapabilityNegotiationData.EnforceSsl = enforceSsl;
                mInitialCmCallContext = null;
            }

            mPreviousTestStream = st;
            ProcessMethodCall();
        }

        /// <summary>
        /// Same setup as the previous entry, but it keeps serving requests on the calling thread
        /// until one of them closes the connection and sets mbIsFinished.
        /// </summary>
        public void StartServerLoopForTesting(
          StreamStack st,
          X509Certificate cert,
          CapabilityNegotiation.IEnforceSslForClient enforceSsl)
        {
            ConnectionFromClientList.Add(this);

            if (mPreviousTestStream != st)
            {
                mReader = new PlasticBinaryReader(st);
                mWriter = new PlasticBinaryWriter(st);
                mCapabilityNegotiationData = new CapabilityNegotiationData();
                mCapabilityNegotiationData.St = st;
                mCapabilityNegotiationData.Cert = cert;
                mCapabilityNegotiationData.EnforceSsl = enforceSsl;
                mInitialCmCallContext = null;
            }

            mPreviousTestStream = st;

            while (!mbIsFinished)
            {
                ProcessMethodCall();
            }
        }

        #endregion

        #region internal

        /// <summary>
        /// The flag is passed into every call-log entry that ProcessMethodCall starts for this
        /// connection.
        /// </summary>
        internal void PortIsListeningLocallyOnly()
        {
            mbPortIsListeningLocallyOnly = true;
        }

        #endregion

        #region private

        /// <summary>
        /// Cumulative counters saved at the end of each request; the next request subtracts them to
        /// get its own figures. Example: the socket has read 5000 bytes in total and the saved
        /// value is 3200, so the request read 1800 bytes.
        /// </summary>
        private struct Traffic
        {
            internal long RecvBytes;
            internal long SentBytes;
            internal long RecvTime;
            internal long SentTime;

            internal void Set(long recv, long sent, long recvTime, long sentTime)
            {
                RecvBytes = recv;
                SentBytes = sent;
                RecvTime = recvTime;
                SentTime = sentTime;
            }
        }

        /// <summary>
        /// Handed to the stub so it can report when the arguments are fully read. At that point the
        /// input buffer is freed, the call is authorized and the next receive starts, even though
        /// the method itself is still running.
        /// </summary>
        private class ReadFinished : IStubReadFinished
        {
            /// <summary>
            /// Set only after Notify has relaunched the receive, so that EnsureLaunchReceiveAsync
            /// does not launch a second one.
            /// </summary>
            private bool mbLaunchReceiveAsyncDone = false;
            private ConnectionFromClient mConn;
            private PlasticMethods mMethod;
            /// <summary>
            /// Starts when the object is created, just before the stub runs, so at Notify it covers
            /// both socket waiting and deserialization.
            /// </summary>
            private System.Diagnostics.Stopwatch mReadStopwatch =
                System.Diagnostics.Stopwatch.StartNew();
            /// <summary>
            /// Socket read time is cumulative; this starting value lets
            /// CalculateDeserializationTime subtract only the reads made by this request.
            /// </summary>
            private long mSocketReadTimeAtStart = 0;
            private System.Diagnostics.Stopwatch mTimeAfterRead;
            private long mDeserializationTime = 0;

            /// <summary>
            /// Checked after an exception: when it is false, unread argument bytes may remain on
            /// the stream, so the connection cannot be reused.
            /// </summary>
            internal bool IsReadFinished { get; private set; }

            internal ReadFinished(
                ConnectionFromClient conn,
                PlasticMethods method)
            {
                mConn = conn;
                mMethod = method;

                // Test connections have no socket, so this stays 0 and no socket time is
                // subtracted.
                if (mConn.mSocket != null)
                    mSocketReadTimeAtStart = mConn.mSocket.GetReadTime();
            }

            /// <summary>
            /// Called after a successful response, so the connection listens again even when the
            /// stub never called Notify.
            /// </summary>
            internal void EnsureLaunchReceiveAsync()
            {
                if (mbLaunchReceiveAsyncDone)
                    return;

                mConn.LaunchReceiveAsync();
            }

            /// <summary>
            /// Returns the milliseconds from Notify until now and stops the watch, or 0 when Notify
            /// never ran; ProcessMethodCall records this as method process time.
            /// </summary>
            internal long GetMsEllapsedSinceReadFinished()
            {
                if (mTimeAfterRead == null)
                    return 0;

                mTimeAfterRead.Stop();

                return mTimeAfterRead.ElapsedMilliseconds;
            }

            internal long GetDeserializationTime()
            {
                return mDeserializationTime;
            }

            /// <summary>
            /// Called by the stub once it has read all arguments from the stream.
            /// </summary>
            void IStubReadFinished.Notify()
            {
                IsReadFinished = true;
                mTimeAfterRead = System.Diagnostics.Stopwatch.StartNew();

                mReadStopwatch.Stop();

                mDeserializationTime = CalculateDeserializationTime(
                    mConn, mReadStopwatch, mSocketReadTimeAtStart);

                // The input buffer is not needed while the method runs, so it is released here;
                // ProcessMethodCall allocates it again before writing the response.
                BufferedStreamBufferAlloc.EnsureFree(
                    mConn.mReader.GetInnerStream());

                PlasticMethodCall methodCall;
                // Relies on the call entry that ProcessMethodCall registered on the current thread
                // before running the stub.
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out methodCall);

                methodCall.SetStatus(PlasticMethodCall.Status.Run);

                try
                {
                    // Tests skip per-call authorization, but the finally block below still runs.
                    if (mConn.mUnitTesting)
                        return;

                    // ProcessMethodCall fills the context from the client message before the stub
                    // runs; if it is missing, the call fails with this key.
                    if (CmCallContext.Current.Get() == null)
                        throw new CmException(
                            "CLIENT_CALLCONTEXT_NOTAVAILABLE");

                    string organization = CmCallContext.Current.GetOrganization();
                    Credentials creds = CmCallContext.Current.GetCredentials();
                    short fullVersion = CmCallContext.Current.GetFullVersion();

                    // Authorizes this one call using the organization, credentials, method and
                    // client version; only a true result marks the log entry as authenticated.
                    if (AuthPerCall.RunPlasticProto(
                        organization, creds, mMethod, methodCall, fullVersion))
                    {
                        methodCall.SetAsAuthenticated();
                    }
                }
                finally
                {
                    // Runs even when authorization throws, so the connection always waits for its
                    // next request. mLock in ProcessMethodCall keeps that next request from
                    // starting until this one returns.
                    mConn.LaunchReceiveAsync();

                    if (mConn.mNotifyReadFinishedForTesting != null)
                        mConn.mNotifyReadFinishedForTesting.Notify();

                    mbLaunchReceiveAsyncDone = true;
                }
            }

            /// <summary>
            /// Example: the stopwatch shows 120 ms, of which 45 ms were spent blocked in socket
            /// reads, giving 75 ms of deserialization. ProcessMethodCall later also subtracts lz4
            /// decompression time.
            /// </summary>
            private static long CalculateDeserializationTime(
                ConnectionFromClient conn,
                System.Diagnostics.Stopwatch readStopwatch,
                long socketReadTimeAtStart)
            {
                long socketReadTime = 0;

                if (conn.mSocket != null)
                    socketReadTime =
                        conn.mSocket.GetReadTime() - socketReadTimeAtStart;

                return readStopwatch.ElapsedMilliseconds - socketReadTime;
            }
        }

        /// <summary>
        /// Holds what the first request needs: the raw stream stack, an optional server
        /// certificate, the client capabilities message once read, and an optional SSL enforcement
        /// policy. NegotiateCapabilities sets it to null, so later requests skip negotiation.
        /// </summary>
        private class CapabilityNegotiationData
        {
            internal StreamStack St;
            internal X509Certificate Cert;
            internal ClientCapabilitiesMessage Msg;
            internal CapabilityNegotiation.IEnforceSslForClient EnforceSsl;
        }

        /// <summary>
        /// Called by the network thread. It starts an asynchronous receive whose completion runs
        /// MessageReceivedAsync, which decides whether to queue a request.
        /// </summary>
        void NetworkThread.IConnectionFromClient.ReceiveAsync()
        {
            // Test connections have no socket and are never woken this way.
            if (mSocket == null)
                return;

            try
            {
                mLog.DebugFormat("conn {0,4}. ReceiveAsync  (ThreadPool - threads:{1} queue:{2}).", 
                    mConnectionId,
                    ThreadPool.ThreadCount,
                    ThreadPool.PendingWorkItemCount);

                mSocket.BeginReceive(mSmallBuffer, MessageReceivedAsync);
                // Starts the timer the connection list reports as time waiting in BeginReceive;
                // MessageReceivedAsync stops it.
                mTimeBeginReceive.Enter();
            }
            catch (Exception)
            {
                mLog.ErrorFormat("conn {0,4}. ReceiveAsync Failed", mConnectionId);
                // Closes at once if idle, otherwise marks the connection for closing after the
                // running request; the exception still goes back to the network thread.
                FinishConnectionOnlyIfIdle(this);
                throw;
            }
        }

        bool WorkerThreadPool.IConnectionFromClient.IsAlive()
        {
            // Test connections count as alive.
            if (mSocket == null)
                return true;

            return mSocket.IsAlive();
        }

        /// <summary>
        /// The timestamp lets ProcessMethodCall report how long the request waited in the queue;
        /// subtracting two int tick values still gives the right short interval after
        /// Environment.TickCount wraps.
        /// </summary>
        private void EnqueueWorkInThreadPool()
        {
            mEnqueuedTimeStamp = Environment.TickCount;

            if (mUnitTesting)
            {
                 ProcessMethodCall();
            }
            else
                WorkerThreadPool.Get().EnqueueWork(this, ProcessMethodCall);
        }

        /// <summary>
        /// The network thread later calls ReceiveAsync on this connection; tests skip this because
        /// they drive each request directly.
        /// </summary>
        private void LaunchReceiveAsync()
        {
            if (mUnitTesting)
                return;

            NetworkThread.Enqueue(this);
        }

        /// <summary>
        /// True only on the first request of a production connection, where the reader and writer
        /// are created lazily while negotiation data still exists. Test entries that pass a reader
        /// make it false.
        /// </summary>
        private static bool FirstRequest(
            PlasticBinaryReader reader,
            PlasticBinaryWriter writer, 
            CapabilityNegotiationData cap)
        {
            return reader == null
                && writer == null
                && cap != null;
        }

        /// <summary>
        /// Pushes a pooled buffered stream onto the top of the stack, above TLS when TLS was set
        /// up, and then reads and writes through the whole stack.
        /// </summary>
        private static void CreateReaderAndWriter(
            StreamStack st,
            out PlasticBinaryReader reader, out PlasticBinaryWriter writer)
        {
            st.Stack(PlasticBufferedStream.WithBufferPool(
                st.Top(), FlexibleBufferPool.Shared, 2097152));

            reader = new PlasticBinaryReader(st);
            writer = new PlasticBinaryWriter(st);
        }

        /// <summary>
        /// With no certificate the connection stays plain. Otherwise the TLS handshake runs
        /// synchronously on the worker thread, with no client certificate, the system default
        /// protocols and no revocation check.
        /// </summary>
        private static void AuthenticateConnection(
            CapabilityNegotiationData cap,
            ConnectionFromClient conn, PlasticMethodCall methodCall)
        {
            if (cap.Cert == null)
                return;

            conn.SetStatus(ConnectionFromClientList.Status.SslAuth);
            methodCall.SetStatus(PlasticMethodCall.Status.SslAuth);

            SslStream ssl = new SslStream(cap.St.Top());

            int authStarted = Environment.TickCount;

            ssl.AuthenticateAsServer(cap.Cert, false, SslProtocols.None, false);

            conn.SetStatus(ConnectionFromClientList.Status.Active);
            mLog.DebugFormat("conn {0,4}. AuthenticateConnection {1} ms",
                conn.mConnectionId,
                Environment.TickCount - authStarted);

            // Pushed after the handshake and before CreateReaderAndWriter, so the buffered stream
            // sits above TLS and all traffic through it is encrypted.
            cap.St.Stack(ssl);
        }

        /// <summary>
        /// Records the negotiated TLS protocol in the call log only when the reader's stack
        /// contains an SslStream.
        /// </summary>
        private static void SetSslInCallLog(
            PlasticBinaryReader reader, PlasticMethodCall methodCall)
        {
            SslStream ssl =
                StreamStack.GetStream<SslStream>(reader);

            if (ssl == null)
                return;

            methodCall.SetSsl(ssl.SslProtocol);
        }

        /// <summary>
        /// Runs only while negotiation data exists, and clears it in the finally block, so a failed
        /// negotiation is never retried on this connection. Negotiation may replace the reader and
        /// writer and may change the protocol version used by ReadMethod.
        /// </summary>
        private static void NegotiateCapabilities(
            ref PlasticBinaryReader reader,
            ref PlasticBinaryWriter writer,
            FlexibleBufferPool lz4BufferPool,
            string clientAddress,
            ref CapabilityNegotiationData capabilityNegotiationData,
            ref byte protocolVersion, out bool bIsWriteMethodRetry)
        {
            // Stays false on every later request, because the data is null by then.
            bIsWriteMethodRetry = false;

            if (capabilityNegotiationData == null)
                return;

            try
            { 
                if (capabilityNegotiationData.Msg == null)
                    capabilityNegotiationData.Msg =
                        ClientCapabilitiesMessage.CreateForServer.FromReader(reader);

                CapabilityNegotiation.Negotiate(
                    capabilityNegotiationData.St,
                    ref reader, ref writer, capabilityNegotiationData.Msg,
                    lz4BufferPool, clientAddress,
                    capabilityNegotiationData.Cert,
                    capabilityNegotiationData.EnforceSsl,
                    ref protocolVersion, out bIsWriteMethodRetry);
            }
            finally
            {
                capabilityNegotiationData = null;
            }
        }

        /// <summary>
        /// Applies one change message to the stored initial context, so the change lasts for later
        /// requests on this connection. The first byte picks the kind of change; a value not listed
        /// here is skipped and nothing more is read.
        /// </summary>
        private void ReceiveChangeInCallContext(
            PlasticBinaryReader reader,
            ICmCallContextMessage callCtx)
        {
            ChangeInCallContext changeType = (ChangeInCallContext)reader.ReadByte();

            switch (changeType)
            {
                case ChangeInCallContext.TransactionChanged:
                    ITransactionCtxChange transactionChangeMsg =
                        mCtxMsgCreator.CreateTransCtxChangeMsg();

                    transactionChangeMsg.Deserialize(reader);

                    callCtx.CurrentTransaction = transactionChangeMsg.GetTransactionId();

                    mLog.InfoFormat("conn {0,4}. CmCallContext TransactionId changed to {1}",
                        mConnectionId,
                        transactionChangeMsg.GetTransactionId());

                    // Also set as a per-thread log property, so the following log lines carry the
                    // new transaction.
                    LogManager.SetThreadContextProperty(
                        "TransactionID",
                        transactionChangeMsg.GetTransactionId().ToString());

                    break;

                case ChangeInCallContext.SecurityCtxChanged:
                    ISecCtxChange securityChangeMsg =
                        mCtxMsgCreator.CreateSecurityCtxChangeMsg();

                    securityChangeMsg.Deserialize(reader);

                    // The security context and the import author are always replaced together.
                    callCtx.SecurityCtx = securityChangeMsg.GetSecurityCtx();
                    callCtx.ImportAuthor = securityChangeMsg.GetImportAuthor();

                    mLog.InfoFormat(
                        "conn {0,4}. CmCallContext SecurityCtxChanged changed to [{1}]. Author: [{2}]",
                        mConnectionId,
                        securityChangeMsg.GetSecurityCtx(),
                        securityChangeMsg.GetImportAuthor());

                    break;
                case ChangeInCallContext.CredentialsChanged:
                    ICredsCtxChange credsChangeMsg =
                        mCtxMsgCreator.CreateCredsCtxChangeMsg();

                    credsChangeMsg.Deserialize(reader);

                    callCtx.UserCredentials = credsChangeMsg.GetUserCredentials();

                    mLog.InfoFormat(
                        "conn {0,4}. CmCallContext UserCredentials changed to {1} {2}",
                        mConnectionId,
                        credsChangeMsg.GetUserCredentials().Mode,
                        credsChangeMsg.GetUserCredentials().User.Data);

                    // The user id is also set as a per-thread log property for the rest of the
                    // request.
                    LogManager.SetThreadContextProperty(
                        "UserId",
                        credsChangeMsg.GetUserCredentials().User.Data);

                    break;
            }
        }

        /// <summary>
        /// Null in tests and when there is no socket; GetClientAddress turns null into a fixed test
        /// name or an empty string.
        /// </summary>
        private IPAddress GetClientIp()
        {
            if (mUnitTesting)
                return null;

            if (mSocket == null)
                return null;

            return mSocket.GetClientAddress();
        }

        /// <summary>
        /// Test mode is checked first, so tests get the fixed name even though GetClientIp also
        /// returns null for them.
        /// </summary>
        private string GetClientAddress(IPAddress addr)
        {
            if (mUnitTesting)
                return "nunit-testing-fake-client";

            if (addr == null)
                return string.Empty;

            return addr.ToString();
        }

        /// <summary>
        /// Throws when no stub exists, with an id the client can read: on protocol 1 or later the
        /// 16-bit id, and on protocol 0 the id converted back to the old byte enum, or a fixed
        /// value when that conversion fails.
        /// </summary>
        private static IStub DoFindStub(
            PlasticMethods method,
            byte protocolVersion,
            IStubList stubList)
        {
            IStub result = stubList.FindStub(method);

            if (result != null)
                return result;

            if (protocolVersion > 0)
                throw new MethodVersion.MethodNotFoundException(
                    (ushort)method);

            PlasticMethodsVersion0 method0;

            if (ConvertPlasticMethods.TryToVersion0(method, out method0))
                throw new MethodVersion.MethodNotFoundException(
                    (byte)method0);

            throw new MethodVersion.MethodNotFoundException(
                (byte)PlasticMethodsVersion0.NotFoundBecauseBadConversion);
        }

        /// <summary>
        /// Calling this twice does nothing the second time, because mbIsFinished is set first. The
        /// socket is closed, buffered output is discarded, and then the reader and writer are
        /// closed. Errors are only logged, and the connection is always removed from the list.
        /// </summary>
        private void CloseConnection()
        {
            if (mbIsFinished)
                return;

            try
            {
                mbIsFinished = true;

                if (mSocket != null)
                {
                    mLog.InfoFormat("conn {0,4} from {1} closed. Requests attended: {2, 4}",
                        mConnectionId, GetClientAddress(GetClientIp()), mRequestCount);

                    mSocket.Close();
                }

                // Drops any response bytes still held by the buffered stream before the streams
                // are closed.
                if (mWriter != null)
                    DiscardBufferedContent(mWriter.GetInnerStream());

                if (mReader != null)
                    mReader.Close();

                if (mWriter != null)
                    mWriter.CloseFile();
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("conn {0,4}. Error finishing connection {1}",
                    mConnectionId, e.Message);
                 mLog.Debug(e.StackTrace);
            }
            finally
            {
                ConnectionFromClientList.Remove(this);
            }
        }

        /// <summary>
        /// The connection list reads the status and the time it changed to report what each
        /// connection is doing and for how long.
        /// </summary>
        private void SetStatus(ConnectionFromClientList.Status status)
        {
            mUtcDateCurrentStatus = DateTime.UtcNow;
            mCurrentStatus = status;
        }

        /// <summary>
        /// Serialization time excludes socket write time and the lz4 time the writer adds while
        /// serializing. Example: 50 ms in total, with 20 ms of socket writes and 5 ms of lz4, gives
        /// 25 ms. Any failure returns false, and ProcessMethodCall then closes the connection.
        /// </summary>
        private bool SendSuccessfulResponse(
            INetworkMessage response,
            PlasticBinaryWriter writer,
            PlasticMethods method,
            PlasticMethodCall methodCall)
        {
            try
            {
                System.Diagnostics.Stopwatch watch =
                    System.Diagnostics.Stopwatch.StartNew();

                long writeTimeStart =
                     GetSocketWriteTime(mSocket);

                long lz4DecompressTimeStart;
                long lz4DecompressTimeEnd;
                GetLz4Times.FromWriter(writer,
                    out lz4DecompressTimeStart, out lz4DecompressTimeEnd);

                response.Serialize(writer);

                long lz4TimeEnd;

                GetLz4Times.FromWriter(writer,
                    out lz4DecompressTimeEnd, out lz4TimeEnd);

                watch.Stop();

                methodCall.AddSerializationTime((int)(
                    watch.ElapsedMilliseconds -
                    (GetSocketWriteTime(mSocket) - writeTimeStart) -
                    (lz4DecompressTimeEnd - lz4DecompressTimeStart)));

                // The response counts as sent only if the flush returns without error.
                writer.Flush();
                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "conn {0,4}. Error sending a successful response for method [{1}]. {2}",
                    mConnectionId,
                    method.ToString(), e.Message);
                mLog.Debug(e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Zero when there is no socket, so tests subtract nothing.
        /// </summary>
        private static long GetSocketWriteTime(IServerSideSocket socket)
        {
            if (socket == null)
                return 0;

            return socket.GetWriteTime();
        }

        /// <summary>
        /// Takes the non-buffered writer from the stack and serializes the error in the format for
        /// the protocol version. It returns false when writing fails, and each caller then ends the
        /// connection.
        /// </summary>
        private static bool SendExceptionResponse(
            long connectionId,
            byte protocolVersion,
            Exception e, PlasticBinaryWriter writer, string action)
        {
            try
            {
                writer = StreamStack.GetNonBufferedWriter(writer);

                PlasticPipe.PlasticProtocol.Messages.Serialization.
                    ExceptionSerialization.SerializeErrorResponse(e, protocolVersion, writer);

                writer.Flush();
                return true;
            }
            catch (Exception e2)
            {
                mLog.ErrorFormat(
                    "conn {0,4}. Error sending an exception response for [{1}]. {2}",
                    connectionId,
                    action, e2.Message);
                mLog.Debug(e2.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Reads the client's call context once per connection; later requests reuse it and read
        /// nothing here. It returns false only after a version error has been answered: the rest of
        /// the message is discarded and the context reset to null, so the next request must send it
        /// again. Any other error propagates and ends the connection.
        /// </summary>
        private static bool ProcessCallContext(
            long connectionId,
            byte procotolVersion,
            PlasticBinaryReader reader,
            PlasticBinaryWriter writer,
            ICallCtxMsgObjCreator ctxMsgCreator,
            ref ICmCallContextMessage initialCmCallContext)
        {
            if (initialCmCallContext != null)
                return true;

            initialCmCallContext = ctxMsgCreator.CreateCtxMsg();

            // Starting point from which InputDiscarder skips the rest of this request after a
            // version error.
            int readBytesBeforeCallContext = reader.GetReadBytes();

            string userId;
            string mode;
            try
            {
                initialCmCallContext.Deserialize(reader);
            }
            catch (Exception e)
            {
                // Clears any caller info left in the log context by a partial read.
                LogInit.CleanCallerInfo();

                if (!IsVersionException(e))
                {
                    mLog.ErrorFormat(
                        "conn {0,4}. Error deserializing CmCallContext. {1}",
                        connectionId, e.Message);
                    throw;
                }

                if (!SendExceptionResponse(
                    connectionId,
                    procotolVersion,
                    e, writer, "CallContext version mismatch"))
                {
                    // Rethrows the original version error when the error reply could not be
                    // written.
                    throw;
                }

                InputDiscarder.DiscardPending(
                    reader, readBytesBeforeCallContext);

                initialCmCallContext = null;

                return false;
            }

            // Sets per-thread log fields; ProcessMethodCall sets them again on every request,
            // because the context is read only the first time.
            LogInit.SetCallerInfo(
                initialCmCallContext.Organization,
                initialCmCallContext.CurrentTransaction,
                initialCmCallContext.UserCredentials == null ?
                    null : initialCmCallContext.UserCredentials.User,
                initialCmCallContext.MachineName);

            // Used by the debug log when the client sent no credentials.
            userId = "UNKNOWN";
            mode = "UNKNOWN";

            if (initialCmCallContext.UserCredentials != null)
            {
                userId = initialCmCallContext.UserCredentials.User.Data;
                mode = initialCmCallContext.UserCredentials.Mode.ToString();
            }

            mLog.DebugFormat(
                "conn {0,4}. mInitialCmCallContext.UserCredentials.Mode {1}",
                connectionId, mode);
            mLog.DebugFormat(
                "conn {0,4}. mInitialCmCallContext.UserCredentials.User.Data {1}",
                connectionId, userId);
            mLog.DebugFormat(
                "conn {0,4}. mInitialCmCallContext.Organization {1}",
                connectionId, initialCmCallContext.Organization);
            mLog.DebugFormat(
                "conn {0,4}. mInitialCmCallContext.MachineName {1}",
                connectionId, initialCmCallContext.MachineName);
            mLog.DebugFormat(
                "conn {0,4}. mInitialCmCallContext.SecurityCtx {1}",
                connectionId, initialCmCallContext.SecurityCtx.ToString());
            mLog.DebugFormat(
                "conn {0,4}. mInitialCmCallContext.CurrentTransaction {1}",
                connectionId, initialCmCallContext.CurrentTransaction.ToString());
            mLog.DebugFormat(
                "conn {0,4}. mInitialCmCallContext.Version {1}",
                connectionId, initialCmCallContext.Version);

            return true;
        }

        /// <summary>
        /// Errors about unsupported versions or unknown methods; after these the server can still
        /// answer and skip the rest of the request, so the connection may survive.
        /// </summary>
        private static bool IsVersionException(Exception e)
        {
            return e is MethodVersion.MethodVersionNotSupportedException ||
                   e is MethodVersion.MethodNotFoundException ||
                   e is CmCallContextChangeVersionNotSupportedException ||
                   e is CmCallContextMessageVersionNotSupportedException;
        }

        /// <summary>
        /// Returns zero until a context has been read.
        /// </summary>
        private static short GetClientVersion(ICmCallContextMessage initialCmCallContext)
        {
            if (initialCmCallContext == null)
                return 0;

            return initialCmCallContext.FullVersion;
        }

        /// <summary>
        /// The hooks run before and after every stub call, including when the stub throws.
        /// </summary>
        private INetworkMessage RunMethodCall(PlasticMethods method,
            PlasticBinaryReader reader, IStub stub,
            ReadFinished onReadFinished)
        {
            BeforeAfterInvokeMethod.RunBefore();

            try
            {
                INetworkMessage result = stub.ProcessMessage(
                    method, reader, onReadFinished);

                return result;
            }
            finally
            {
                BeforeAfterInvokeMethod.RunAfter();
            }
        }

        /// <summary>
        /// Per-request deltas. With a socket, the socket counters and times are compared with their
        /// saved values. Without one, as in tests, the reader and writer byte counts are used and
        /// both times are zero.
        /// </summary>
        private void CalculateTraffic(
            out long readBytes, out long writtenBytes,
            out long readTime, out long writeTime)
        {
            if (mSocket != null)
            {
                readBytes = mSocket.GetReadBytes() - mSocketTrafficAtRequestStart.RecvBytes;
                writtenBytes = mSocket.GetWrittenBytes() - mSocketTrafficAtRequestStart.SentBytes;
                readTime = mSocket.GetReadTime() - mSocketTrafficAtRequestStart.RecvTime;
                writeTime = mSocket.GetWriteTime() - mSocketTrafficAtRequestStart.SentTime;

                return;
            }

            readBytes = mReader.GetReadBytes() - mReaderTrafficAtRequestStart.RecvBytes;
            writtenBytes = mWriter.GetWrittenBytes() - mReaderTrafficAtRequestStart.SentBytes;
            readTime = 0;
            writeTime = 0;
        }

        /// <summary>
        /// Protocol 1 and later send a 16-bit method id. Protocol 0 sends a byte from the old enum,
        /// converted here; an id that cannot be converted throws with that byte.
        /// </summary>
        private static PlasticMethods ReadMethod(
            PlasticBinaryReader reader,
            byte protocolVersion)
        {
            if (protocolVersion > 0)
                return (PlasticMethods)reader.ReadUInt16();

            PlasticMethodsVersion0 method0 = (PlasticMethodsVersion0)reader.ReadByte();

            PlasticMethods newMethod;

            if (ConvertPlasticMethods.TryFromVersion0(method0, out newMethod))
                return newMethod;

            throw new MethodVersion.MethodNotFoundException((byte)method0);
        }

        /// <summary>
        /// False when the stub never reported, so unread arguments may still be on the input
        /// stream.
        /// </summary>
        private static bool IsRequestFullyRead(ReadFinished onReadFinished)
        {
            return onReadFinished != null && onReadFinished.IsReadFinished;
        }

        /// <summary>
        /// Never closes under a running request: the flag makes ProcessMethodCall close at its next
        /// check or in its last finally block.
        /// </summary>
        private static void FinishConnectionOnlyIfIdle(ConnectionFromClient conn)
        {
            if (conn.mbIsProcessMethodRunning)
            {
                conn.mbForceCloseConnectionOnProcessMethod = true;
                return;
            }

            conn.CloseConnection();
        }

        /// <summary>
        /// Finds a PlasticBufferedStream in the stack and drops its buffered data; does nothing for
        /// any other stream.
        /// </summary>
        private static void DiscardBufferedContent(Stream stream)
        {
            StreamStack stack = stream as StreamStack;

            if (stack == null)
                return;

            PlasticBufferedStream pbs =
                stack.GetStream(typeof(PlasticBufferedStream)) as PlasticBufferedStream;

            if (pbs == null)
                return;

            pbs.DiscardBufferedContent();
        }

        /// <summary>
        /// Returns an empty string when the credentials, the user or the user data is null.
        /// </summary>
        private static string GetUserToCheckAllowed(ICmCallContextMessage cmCallContext)
        {
            if (cmCallContext.UserCredentials != null &&
                cmCallContext.UserCredentials.User != null && 
                cmCallContext.UserCredentials.User.Data != null)
            {
                return cmCallContext.UserCredentials.User.Data; 
            }

            return string.Empty;
        }

        /// <summary>
        /// The organization gets the same null handling.
        /// </summary>
        private static string GetOrganizationToCheckAllowed(ICmCallContextMessage cmCallContext)
        {
            string organization = cmCallContext.Organization;
            return organization != null ? organization : string.Empty;
        }

        /// <summary>
        /// Detects a socket timeout either directly or one level down as the inner exception;
        /// ProcessMethodCall then closes the connection even after sending an error reply.
        /// </summary>
        private static bool IsTimeoutException(Exception e)
        {
            if (e is SocketException)
                return (((SocketException)e)).SocketErrorCode ==
                    SocketError.TimedOut;

            if (e.InnerException != null && e.InnerException is SocketException)
                return ((SocketException)e.InnerException).SocketErrorCode ==
                    SocketError.TimedOut;

            return false;
        }

        /// <summary>
        /// Matched by message key; after this error the connection is closed once the reply is
        /// sent.
        /// </summary>
        private static bool IsTooManyFailedAuthenticationAttemptsException(Exception e)
        {
            return e is CmException &&
                ((CmException)e).KeyMessage == "TOO_MANY_FAILED_AUTHENTICATION_ATTEMPTS";
        }

        /// <summary>
        /// The socket id in production or a sequence number in tests; it appears in every log line.
        /// </summary>
        private long mConnectionId;

        /// <summary>
        /// Read by the network, pool and worker threads. mbIsFinished means closed, the force flag
        /// asks the running request to close, and the running flag tells FinishConnectionOnlyIfIdle
        /// whether a request is in progress.
        /// </summary>
        private volatile bool mbIsFinished = false;
        private volatile bool mbForceCloseConnectionOnProcessMethod = false;
        private volatile bool mbIsProcessMethodRunning = false;

        private IServerSideSocket mSocket;

        /// <summary>
        /// Version 0 uses byte method ids and version 1 uses 16-bit ids; see ReadMethod.
        /// </summary>
        private const byte CURRENT_PROTOCOL_VERSION = 1;

        private PlasticBinaryReader mReader;
        private PlasticBinaryWriter mWriter;

        /// <summary>
        /// Passed by ref to negotiation, which may change it for the rest of the connection.
        /// </summary>
        private volatile byte mProtocolVersion = CURRENT_PROTOCOL_VERSION;

        // Keeps the reader and writer bytes at the initiation of the request to
        // determine the total amount of bytes that each ConnectionFromClient
        // has ever used
        private Traffic mReaderTrafficAtRequestStart = new Traffic();
        /// <summary>
        /// Used only when a socket exists; CalculateTraffic uses the reader snapshot otherwise.
        /// </summary>
        private Traffic mSocketTrafficAtRequestStart = new Traffic();

        /// <summary>
        /// The writer's cumulative lz4 counters at the end of the previous request, subtracted to
        /// get this request's compression time.
        /// </summary>
        private long mCompressTimeAtRequestStart = 0;
        private long mUncompressTimeAtRequestStart = 0;

        private IStubList mStubList;

        /// <summary>
        /// Receive buffer handed to each BeginReceive.
        /// </summary>
        private byte[] mSmallBuffer = new byte[256];

        private bool mbPortIsListeningLocallyOnly = false;

        /// <summary>
        /// Null until the first context is read; after that it is kept for the whole connection and
        /// updated by change messages.
        /// </summary>
        private ICmCallContextMessage mInitialCmCallContext;

        private ICallCtxMsgObjCreator mCtxMsgCreator =
            new CallCtxMessageObjCreator();

        private bool mUnitTesting = false;

        private ICheckNetworkAllowList mCheckNetworkAllowList;
        private IDenyAccessToUser mDenyAccessToUser;

        /// <summary>
        /// Non-null only until the first request has negotiated.
        /// </summary>
        private CapabilityNegotiationData mCapabilityNegotiationData;

        /// <summary>
        /// Measures the time spent in BeginReceive and inside ProcessMethodCall, for the connection
        /// list.
        /// </summary>
        private ConnectionFromClientList.TimeInBeginReceive mTimeBeginReceive =
            new ConnectionFromClientList.TimeInBeginReceive();

        private int mEnqueuedTimeStamp;

        private long mRequestCount = 0;

        private IStubReadFinished mNotifyReadFinishedForTesting;

        private FlexibleBufferPool mLz4BufferPool;

        /// <summary>
        /// Shared by all test connections and incremented atomically, so each one gets a distinct
        /// id.
        /// </summary>
        private static int mTestingConnectionCount = 0;

        /// <summary>
        /// Compared by reference in the test entries to detect a new session.
        /// </summary>
        private Stream mPreviousTestStream;

        /// <summary>
        /// Keeps requests on one connection in order: the next receive can wake a worker before the
        /// current request ends, and that worker waits here.
        /// </summary>
        private readonly object mLock = new object();

        private ConnectionFromClientList.Status mCurrentStatus;

        private DateTime mUtcDateCurrentStatus;

        private DateTime mUtcDateCreated;

        /// <summary>
        /// Stores the collaborators and starts in Waiting status; with no socket, the id comes from
        /// the shared test counter.
        /// </summary>
        private ConnectionFromClient(
            byte protocolVersion,
            IServerSideSocket socket,
            IStubList stubList,
            ICallCtxMsgObjCreator ctxMsgCreator,
            FlexibleBufferPool lz4BufferPool,
            ICheckNetworkAllowList checkNetworkAllowList,
            IDenyAccessToUser denyAccessToUser)
        {
            mProtocolVersion = protocolVersion;
            mSocket = socket;

            if (mSocket == null)
                mConnectionId = Interlocked.Increment(ref mTestingConnectionCount);
            else
                mConnectionId = mSocket.GetSocketId();

            mStubList = stubList;

            if (ctxMsgCreator != null)
                mCtxMsgCreator = ctxMsgCreator;

            mLz4BufferPool = lz4BufferPool;

            mUtcDateCreated = DateTime.UtcNow;
            mUtcDateCurrentStatus = mUtcDateCreated;
            mCurrentStatus = ConnectionFromClientList.Status.Waiting;

            mCheckNetworkAllowList = checkNetworkAllowList;
            mDenyAccessToUser = denyAccessToUser;
        }

        /// <summary>
        /// Counts receive callbacks running at the moment across all connections; it is used only
        /// in the debug log.
        /// </summary>
        private static int mAwaked = 0;

        private static readonly ILog mLog =
            LogManager.GetLogger("PlasticProto.ConnectionFromClient");

         /// <summary>
         /// Runs on a pool thread when a socket receive completes. A finished connection is
         /// ignored, a socket error or dead socket closes it if idle, and otherwise the request is
         /// queued for a worker. Exceptions are logged, close the connection and are not rethrown.
         /// </summary>
         private void MessageReceivedAsync(IAsyncResult ar)
         {
             mTimeBeginReceive.Leave();

             LogInit.InitLogForReceiveAsyncThread();

             Interlocked.Increment(ref mAwaked);
             mLog.DebugFormat("conn {0,4}. awaked. total {1}", mConnectionId, mAwaked);

             try
             {
                 SocketError error;

                 // Called before the finished check, so the async receive is always completed.
                 mSocket.EndReceive(ar, out error);

                 if (mbIsFinished)
                     return;

                 if (error != SocketError.Success)
                 {
                     mLog.DebugFormat("conn {0,4}. Finished. {1}",
                         mConnectionId, error);

                    FinishConnectionOnlyIfIdle(this);
                    return;
                 }

                 if (!((WorkerThreadPool.IConnectionFromClient)this).IsAlive())
                 {
                     mLog.DebugFormat("conn {0,4}. Closed.",
                         mConnectionId);

                     FinishConnectionOnlyIfIdle(this);
                    return;
                }

                 EnqueueWorkInThreadPool();
             }
             catch (Exception e)
             {
                 mLog.InfoFormat("conn {0,4}. {1}", mConnectionId, e.Message);
                 FinishConnectionOnlyIfIdle(this);
             }
             finally
             {
                 Interlocked.Decrement(ref mAwaked);
             }
        }

        /// <summary>
        /// Handles one full request under mLock. It starts a log entry, does TLS, buffering and
        /// negotiation on the first request, reads or reuses the context and checks the rules for a
        /// new one. It then reads the method id and any context changes, runs the stub, and writes
        /// the response or an error.
        /// </summary>
        private void ProcessMethodCall()
        {
            mTimeBeginReceive.EnterMethod();
            SetStatus(ConnectionFromClientList.Status.Active);

            lock (mLock)
            {
                mbIsProcessMethodRunning = true;

                try
                {
                    // A close can arrive between queuing and running; in that case nothing is
                    // read.
                    if (mbIsFinished)
                        return;

                    if (mbForceCloseConnectionOnProcessMethod)
                    {
                        CloseConnection();
                        return;
                    }

                    System.Diagnostics.Stopwatch watch =
                        System.Diagnostics.Stopwatch.StartNew();

                    // Time since EnqueueWorkInThreadPool stamped the request; it is reported to
                    // the call log.
                    int requestWaitMsecs = Environment.TickCount - mEnqueuedTimeStamp;

                    Interlocked.Increment(ref mRequestCount);

                    ReadFinished onReadFinished = 
                        null;

                    PlasticMethodCall methodCall = null;
                    try
                    {
                        IPAddress clientIP = GetClientIp();

                        // The method name is unknown until its id is read; methodCall.Complete
                        // fills it in later.
                        methodCall = CallLog.StartMethodNoNameYet(
                            "plastic",
                            GetClientAddress(clientIP),
                            clientIP,
                            mbPortIsListeningLocallyOnly,
                            false, PlasticMethodCall.Status.Proto);

                        CallLog.RegisterMethodCallOnCurrentThread(methodCall);

                        bool bFirstRequest = FirstRequest(
                            mReader, mWriter, mCapabilityNegotiationData);

                        if (bFirstRequest)
                        {
                            AuthenticateConnection(
                                mCapabilityNegotiationData, this, methodCall);

                            CreateReaderAndWriter(
                                mCapabilityNegotiationData.St,
                                out mReader,
                                out mWriter);
                        }

                        // Gives the buffered stream a buffer before reading; the buffer was freed
                        // at the end of the previous request.
                        BufferedStreamBufferAlloc.EnsureAlloc(
                            mReader.GetInnerStream());

                        // Recorded on every request, so each call log entry shows whether TLS is
                        // in use.
                        SetSslInCallLog(mReader, methodCall);

                        bool bIsWriteMethodRetry = false;

                        // True only on the first request, because NegotiateCapabilities sets the
                        // field to null.
                        if (mCapabilityNegotiationData != null)
                        {
                            NegotiateCapabilities(
                                ref mReader, ref mWriter,
                                mLz4BufferPool,
                                GetClientAddress(GetClientIp()),
                                ref mCapabilityNegotiationData,
                                ref mProtocolVersion, out bIsWriteMethodRetry);
                        }

                        // This read bytes are to make sure that the client do not
                        // sent useless data after the call context

                        int readBytesBeforeCallContext = mReader.GetReadBytes();

                        // Captured before ProcessCallContext sets the field, to tell whether this
                        // request carried the initial context.
                        bool bCallContextPending = mInitialCmCallContext == null;

                        if (!ProcessCallContext(
                                mConnectionId,
                                mProtocolVersion,
                                mReader,
                                mWriter,
                                mCtxMsgCreator,
                                ref mInitialCmCallContext))
                        {
                            // The context version was rejected and answered, so the connection
                            // waits for the client's next attempt instead of closing.
                            LaunchReceiveAsync();
                            return;
                        }

                        // Set on every request, because ProcessCallContext returns early once a
                        // context is stored.
                        LogInit.SetCallerInfo(
                            mInitialCmCallContext.Organization,
                            mInitialCmCallContext.CurrentTransaction,
                            mInitialCmCallContext.UserCredentials == null ?
                                null : mInitialCmCallContext.UserCredentials.User,
                            mInitialCmCallContext.MachineName);

                        // Copies the stored context's caller details into this request's log
                        // entry.
                        CallLog.SetCallerInfo(methodCall, mInitialCmCallContext);

                        bool bSuccessfulMethodCallResponseSent;
                        PlasticMethods method;

                        // Allow and deny rules are checked only once, when the initial call context
                        // is accepted; a rejected connection is closed without any
                        // response.
                        if (bCallContextPending)
                        {
                            string clientAddress = GetClientAddress(GetClientIp());

                            string organization = GetOrganizationToCheckAllowed(mInitialCmCallContext);
                            string user = GetUserToCheckAllowed(mInitialCmCallContext);

                            if (mCheckNetworkAllowList != null &&
                                !mCheckNetworkAllowList.Allowed(clientAddress, user, organization))
                            {
                                mLog.InfoFormat(
                                    "conn {0,4} is not allowed according to the allow list rules (user:{1}, org:{2}, clientAddress:{3}). Closing connection.",
                                    mConnectionId, user, organization, clientAddress);

                                CloseConnection();
                                return;
                            }

                            if (mDenyAccessToUser != null &&
                                mDenyAccessToUser.DenyAccessToUser(user))
                            {
                                mLog.InfoFormat(
                                    "conn {0,4} is not allowed for user (user:{1}, clientAddress:{2}). Closing connection.",
                                    mConnectionId, user, clientAddress);
                                CloseConnection();
                                return;
                            }
                        }

                        // Read after the context, matching the client's order: the context comes
                        // on the first request, followed by the method id.
                        method = ReadMethod(mReader, mProtocolVersion);
                        
                        // Created before any change messages are applied, so an exception raised
                        // while applying them still finds an instance in the catch below.
                        onReadFinished = new ReadFinished(this, method);

                        try
                        {
                            // Change messages come before the real method in the same request;
                            // each one updates the stored context and is followed by another
                            // method id.
                            while (method == PlasticMethods.ChangeInCallContext)
                            {
                                ReceiveChangeInCallContext(mReader,
                                   mInitialCmCallContext);

                                CallLog.SetCallerInfo(methodCall, mInitialCmCallContext);

                                method = ReadMethod(mReader, mProtocolVersion);
                            }

                            // Copies the stored context into the thread's CmCallContext, which the
                            // stub and ReadFinished.Notify read; the finally block below clears
                            // it.
                            InitializeCallContextFromCallContextMsg(mInitialCmCallContext);

                            // Completes the log entry with the method, the client version and the
                            // retry flag from negotiation.
                            methodCall.Complete(method, 
                                GetClientVersion(mInitialCmCallContext),
                                bIsWriteMethodRetry);

                            methodCall.SetStatus(PlasticMethodCall.Status.Read);

                            // Made again with the final method id, because change messages may
                            // have replaced the first one; the stub receives this instance.
                            onReadFinished = new ReadFinished(this, method);

                            // Another thread may have asked for a close while the request was
                            // being read; that request is honoured before the method runs.
                            if (mbForceCloseConnectionOnProcessMethod)
                            {
                                CloseConnection();
                                return;
                            }

                            // DoFindStub throws for an unknown method, and the catch below answers
                            // that as a version error.
                            INetworkMessage response = RunMethodCall(
                                method, mReader,
                                DoFindStub(method, mProtocolVersion, mStubList),
                                onReadFinished);

                            // Time from the end of reading until the stub returned.
                            methodCall.AddMethodProcessTime(
                                (int)onReadFinished.GetMsEllapsedSinceReadFinished());

                            methodCall.SetStatus(PlasticMethodCall.Status.Send);

                            // protected against automatic buffer deallocation
                            // during response serialization

                            BufferedStreamBufferAlloc.EnsureAlloc(
                                mReader.GetInnerStream());

                            // If a close was asked for during the method, no reply is written and
                            // the connection closes below.
                            bSuccessfulMethodCallResponseSent =
                                !mbForceCloseConnectionOnProcessMethod &&
                                SendSuccessfulResponse(response, mWriter, method, methodCall);
                        }
                        catch (Exception e)
                        {
                            mLog.ErrorFormat(
                                "conn {0,4}. Error in ProcessMethodCall for method {1}. {2}",
                                mConnectionId, method.ToString(), e.Message);
                            mLog.Debug(e.StackTrace);

                           // Starts from whether the error reply could be written; each rule below
                           // may still force the connection to close.
                           bSuccessfulMethodCallResponseSent =
                               SendExceptionResponse(
                                    mConnectionId,
                                    mProtocolVersion, e, mWriter,
                                    method.ToString());

                            methodCall.SetError(e);

                            // After a timeout or an organization migration the connection closes
                            // even if the error reply went out.
                            if (IsTimeoutException(e) ||
                                e is CmOrganizationMigratedException)
                            {
                                bSuccessfulMethodCallResponseSent = false;
                            }

                            // For anything but a version error, an unfinished read leaves argument
                            // bytes on the stream and the next request could not be parsed, so the
                            // connection closes.
                            if (!IsVersionException(e) &&
                                !IsRequestFullyRead(onReadFinished))
                            {
                                bSuccessfulMethodCallResponseSent = false;
                            }

                            if (IsTooManyFailedAuthenticationAttemptsException(e))
                            {
                                bSuccessfulMethodCallResponseSent = false;
                            }

                            // In tests this error leaves the connection open: the return skips the
                            // close below, while the finally blocks still run.
                            if (mUnitTesting && e is CmOrganizationMigratedException)
                            {
                                return;
                            }

                            // After an answered version error, the rest of the request is skipped
                            // so the stream lines up with the next one. Over TLS the connection is
                            // closed anyway, although the discard still runs first.
                            if (bSuccessfulMethodCallResponseSent && IsVersionException(e))
                            {
                                if (StreamStack.ContainsSslStream(mReader))
                                {
                                    bSuccessfulMethodCallResponseSent = false;
                                }

                                InputDiscarder.DiscardPending(
                                    mReader, readBytesBeforeCallContext);
                            }
                        }
                        finally
                        {
                            // The worker thread is reused for other connections, so the context
                            // and credentials must not carry over.
                            CmCallContext.Current.Clean();
                            CmCallContext.Current.SetCredentials(null);
                        }

                        // Any reason found above, or a close asked for during the method, ends the
                        // connection here.
                        if (!bSuccessfulMethodCallResponseSent ||
                            mbForceCloseConnectionOnProcessMethod)
                        {
                            mLog.InfoFormat("conn {0,4} will not continue listening ",
                                mConnectionId);
                            CloseConnection();
                            return;
                        }

                        // The method id was read successfully, so this is set; the call restarts
                        // the receive only if Notify did not.
                        if (onReadFinished != null)
                        {
                            onReadFinished.EnsureLaunchReceiveAsync();
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures outside the method call, such as in TLS, negotiation or context
                        // reading, close the connection. Tests also close the writer's stream and
                        // rethrow.
                        mLog.InfoFormat("conn {0,4}. {1}", mConnectionId, e.Message);
                        CloseConnection();

                        if (methodCall != null)
                            methodCall.SetError(e);

                        if (mUnitTesting)
                        {
                            mWriter.GetInnerStream().Close();
                            throw;
                        }
                    }
                    finally
                    {
                        // Frees the input buffer between requests; the next request allocates it
                        // again.
                        if (mReader != null)
                          BufferedStreamBufferAlloc.EnsureFree(
                              mReader.GetInnerStream());

                        long bytesRecv;
                        long bytesSent;
                        long recvTimeout;
                        long sendTimeout;
                        CalculateTraffic(out bytesRecv, out bytesSent,
                            out recvTimeout, out sendTimeout);

                        long lz4CompressTimeStart = 0;
                        long lz4DecompressTimeStart = 0;
                        if (mWriter != null)
                            GetLz4Times.FromWriter(
                                mWriter,
                                out lz4CompressTimeStart,
                                out lz4DecompressTimeStart);

                        // Growth of the writer's lz4 counters since the last request. Example: the
                        // counters read 340 and 120 now and 300 and 100 before, giving 40 and 20
                        // ms, which are logged as 60 ms of compression time.
                        long lz4CompressTime =
                            lz4CompressTimeStart - mCompressTimeAtRequestStart;

                        long lz4DecompressTime =
                            lz4DecompressTimeStart - mUncompressTimeAtRequestStart;

                        if (methodCall != null)
                            methodCall.AddCompressTime((int)(lz4CompressTime + lz4DecompressTime));

                        mCompressTimeAtRequestStart = lz4CompressTimeStart;
                        mUncompressTimeAtRequestStart = lz4DecompressTimeStart;

                        // The deserialization time from ReadFinished still includes lz4
                        // decompression, which is already logged as compression time, so it is
                        // subtracted here.
                        if (onReadFinished != null)
                        {
                            methodCall.AddDeserializationTime(
                                (int) (onReadFinished.GetDeserializationTime() -
                                       lz4DecompressTime));
                        }

                        watch.Stop();

                        CallLog.EndMethod(methodCall, mConnectionId, bytesRecv, recvTimeout,
                            bytesSent, sendTimeout,
                            watch.ElapsedMilliseconds, requestWaitMsecs);

                        CallLog.UnregisterMethodCallFromCurrentThread();

                        // traffic is added now to the shared connection and to 
                        // the whole statistics

                        if (mReader != null && mWriter != null)
                        {
                            mReaderTrafficAtRequestStart.Set(
                                mReader.GetReadBytes(),
                                mWriter.GetWrittenBytes(),
                                0,
                                0);
                        }

                        // Adds this request's bytes to the program-wide transfer totals.
                        Codice.CM.Common.Serialization.TransferStats.AddReceived(bytesRecv);
                        Codice.CM.Common.Serialization.TransferStats.AddSent(bytesSent);

                        // Saves the socket counters for the next request's CalculateTraffic.
                        if (mSocket != null)
                            mSocketTrafficAtRequestStart.Set(
                                mSocket.GetReadBytes(),
                                mSocket.GetWrittenBytes(),
                                mSocket.GetReadTime(),
                                mSocket.GetWriteTime());

                        mTimeBeginReceive.LeaveMethod();
                        LogInit.CleanCallerInfo();
                    }
                }
                finally
                {
                    // Cleared before the close check, so from now on FinishConnectionOnlyIfIdle
                    // closes directly, and a close asked for during the request is still carried
                    // out here.
                    mbIsProcessMethodRunning = false;

                    if (mbForceCloseConnectionOnProcessMethod)
                        CloseConnection();
                    else
                        SetStatus(ConnectionFromClientList.Status.Waiting);
                }
            }
        }
        #endregion

        #region IConnection
        /// <summary>
        /// Closes directly when idle, or leaves the close to the running request.
        /// </summary>
        void ConnectionFromClientList.IConnection.FinishConn()
        {
            FinishConnectionOnlyIfIdle(this);
        }

        int ConnectionFromClientList.IConnection.GetMsecWaitingInBeginReceive()
        {
            return mTimeBeginReceive.GetMsecs();
        }

        long ConnectionFromClientList.IConnection.GetId()
        {
            return mConnectionId;
        }

        string ConnectionFromClientList.IConnection.GetUnderlyingProtocol()
        {
            return mSocket.GetUnderlyingProtocol();
        }

         ConnectionFromClientList.Status
             ConnectionFromClientList.IConnection.GetCurrentStatus()
         {
             return mCurrentStatus;
         }

         DateTime ConnectionFromClientList.IConnection.GetUtcDateCreated()
         {
             return mUtcDateCreated;
         }

         DateTime 
             ConnectionFromClientList.IConnection.GetUtcDateEnteredCurrentStatus()
         {
             return mUtcDateCurrentStatus;
         }

         string
             ConnectionFromClientList.IConnection.GetClientAddress()
         {
             return GetClientAddress(GetClientIp());
         }

         /// <summary>
         /// Fixed text in tests, and an empty string when there is no socket.
         /// </summary>
         string ConnectionFromClientList.IConnection.GetLocalEndPoint()
         {
             if (mUnitTesting)
                 return "nunit-testing-fake-local-end-point";

             if (mSocket == null)
                 return string.Empty;

             return mSocket.GetLocalEndPoint();
         }

         long ConnectionFromClientList.IConnection.GetRequestAttendedCount()
         {
             return mRequestCount;
         }
        #endregion IConnection

        #region WorkerThreadPool.IConnectionFromClient
        long WorkerThreadPool.IConnectionFromClient.GetConnId()
        {
            return mConnectionId;
        }
        #endregion WorkerThreadPool.IConnectionFromClient

        /// <summary>
        /// Copies every field of the client message into the current thread's CmCallContext, marked
        /// as coming from the network.
        /// </summary>
        private void InitializeCallContextFromCallContextMsg(
            ICmCallContextMessage msg)
        {
            CmCallContext.Current.SetFromNetwork(
                msg.UserCredentials, 
                msg.Organization,
                msg.SecurityCtx,
                msg.Version,
                msg.MachineName,
                msg.CurrentTransaction,
                msg.FullVersion,
                msg.ImportAuthor);
        }
    }
}
