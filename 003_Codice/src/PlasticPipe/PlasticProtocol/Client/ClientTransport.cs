/*
 * Sends one remote method call to a Plastic server over a pooled binary connection and reads back
 * either the typed response or the server's error. InvokeMethod calls SendAndWaitWithRetry, which
 * repeats SendAndWait according to the method's retry type. Between attempts it can also
 * re-resolve a migrated cloud organization or send Wake-on-LAN to an unreachable host on the local
 * network. SendAndWait gets a connection, negotiating SSL and capabilities when the connection is
 * new, then writes the call context, the method id and the message, and reads the response code.
 * When the server rejects a message version, SendAndWait tells the server to discard the bytes
 * just written and rewrites the request on the same connection at the lower version. Each
 * connection keeps a record of the call context already sent, so only changed values are sent
 * again, and traffic and timing counters accumulate in mTotalTraffic across calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

using Codice;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;

using PlasticPipe.Client;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Client
{
    public class ClientTransport
    {
        /// <summary>
        /// Connection contract the transport needs on top of IClientConnection: a protocol version,
        /// the record of call context already sent, the ability to wrap the stream, and typed
        /// reader and writer access.
        /// </summary>
        public interface IPlasticProtocolClientConnection : IClientConnection
        {
            /// <summary>
            /// A value of 0 makes WriteMethod write a one-byte version-0 method code, and any
            /// higher value makes it write a 16-bit method id. The value is also passed to error
            /// deserialization and to the method-not-found check in SendAndWait.
            /// </summary>
            byte ProtocolVersion { get; set; }

            /// <summary>
            /// Called after the full call context is written on a new connection, so
            /// GetChangesInCallContext later compares the current context against what this
            /// connection already carried.
            /// </summary>
            void SetCallContextSentToServer(
                Guid currentTransaction,
                CmCallContext.SecurityContext securityCtx,
                Credentials creds,
                string importAuthor);

            /// <summary>
            /// Returns the per-connection record that SendAndWait reads and updates through
            /// GetChangesInCallContext.
            /// </summary>
            CallContextDataSentToServer GetCallContext();

            /// <summary>
            /// GetConnection treats true as a connection that still needs SSL or capability
            /// negotiation and a full call context; false skips both.
            /// </summary>
            bool IsNewlyCreated();

            /// <summary>
            /// Replaces the connection's stream with the one the function builds around the current
            /// stream; StartRemotingSsl uses it to put an SSL stream on top.
            /// </summary>
            void StackStream(Func<Stream, Stream> CreateStreamAction);

            PlasticBinaryReader GetReader();

            PlasticBinaryWriter GetWriter();
        }

        /// <summary>
        /// Remembers the transaction, security context, import author and credentials last sent on
        /// one connection, so only values that differ from the current call context produce change
        /// messages. Every read and write goes through mSyncLock.
        /// </summary>
        public class CallContextDataSentToServer
        {
            /// <summary>
            /// Compares the current call context's transaction id with the id last sent on this
            /// connection.
            /// </summary>
            internal bool TransactionChanged()
            {
                lock (mSyncLock)
                {
                    return CmCallContext.Current.GetCurrentTransaction() != mSentTransaction;
                }
            }

            /// <summary>
            /// Returns true when either the security context or the import author differs; the
            /// two-argument Update sets both together, matching the single security change message
            /// that carries both.
            /// </summary>
            internal bool SecurityCtxChanged()
            {
                lock (mSyncLock)
                {
                    return CmCallContext.ForTransport.GetSecurityContext() != mSentSecurityCtx ||
                        CmCallContext.ForTransport.GetImportAuthor() != mImportAuthor;
                }
            }

            /// <summary>
            /// Compares mode, user data and password rather than the object. For example, if
            /// nothing was sent yet and creds is non-null, the result is true; if something was
            /// sent and creds is null, the result is false, so null credentials never produce a
            /// change message; if == reports equal, including both null, the result is false.
            /// </summary>
            internal bool CredentialsChanged(Credentials creds)
            {
                lock (mSyncLock)
                {
                    if (creds == mSentCredentials)
                        return false;

                    if (mSentCredentials == null)
                        return true;

                    if (creds == null)
                        return false;

                    return mSentCredentials.Mode != creds.Mode ||
                        mSentCredentials.User.Data != creds.User.Data ||
                        mSentCredentials.User.Password != creds.User.Password;
                }
            }

            /// <summary>
            /// Each Update overload replaces one part of the record. GetChangesInCallContext calls
            /// it while building the change message, before the message is written to the wire.
            /// </summary>
            internal void Update(Guid trId)
            {
                lock (mSyncLock)
                {
                    mSentTransaction = trId;
                }
            }

            internal void Update(
                CmCallContext.SecurityContext securityCtx,
                string importAuthor)
            {
                lock (mSyncLock)
                {
                    mSentSecurityCtx = securityCtx;
                    mImportAuthor = importAuthor;
                }
            }

            internal void Update(Credentials creds)
            {
                lock (mSyncLock)
                {
                    mSentCredentials = creds;
                }
            }

            /// <summary>
            /// Starts the record with the values carried by the full call context message sent on
            /// connection creation.
            /// </summary>
            public CallContextDataSentToServer(
                Guid trId,
                CmCallContext.SecurityContext securityCtx,
                Credentials creds,
                string importAuthor)
            {
                mSentTransaction = trId;
                mSentSecurityCtx = securityCtx;
                mSentCredentials = creds;
                mImportAuthor = importAuthor;
            }

            Guid mSentTransaction;
            CmCallContext.SecurityContext mSentSecurityCtx;
            Credentials mSentCredentials;
            string mImportAuthor;
            /// <summary>
            /// Guards every field above, since TransactionChanged, SecurityCtxChanged and
            /// CredentialsChanged read several of them at once.
            /// </summary>
            object mSyncLock = new object();
        }

        /// <summary>
        /// SSL setup a server accepts. RemotingSsl wraps the new connection in SSL before
        /// capability negotiation. UpgradeToSsl negotiates the switch through
        /// CapabilityNegotiation.NegotiateStartSsl. Unknown makes StartSslConnection try remoting
        /// first and fall back to upgrading.
        /// </summary>
        public enum SslSupportedByServer
        {
            RemotingSsl,
            UpgradeToSsl,
            Unknown
        }

        /// <summary>
        /// Per-server store of the highest call context and change message versions a server
        /// accepted, learned from version-not-supported errors. Later connections start at that
        /// version instead of being rejected again.
        /// </summary>
        public interface ICallCtxMsgVersionSupportedByServer
        {
            bool GetChgMsgSupportedVersion(
                PlasticServer server, ChangeInCallContext msgType, out byte version);

            void SetChgMsgSupportedVersion(
                PlasticServer server, ChangeInCallContext msgType, byte version);

            bool GetCallContextMsgSupportedVersion(
                PlasticServer server, out byte version);

            void SetCallContextMsgSupportedVersion(
                PlasticServer server, byte version);
        }

        /// <summary>
        /// Per-server store of the SSL mode that worked; when it is null, GetSslSupportedByServer
        /// always reports Unknown.
        /// </summary>
        public interface ISslSupportByServer
        {
            SslSupportedByServer Get(PlasticServer server);
            void Set(PlasticServer server, SslSupportedByServer support);
        }

        /// <summary>
        /// Wraps the negotiate-stream handshake run during GetSeid version 1.
        /// NegotiateActiveDirectory calls CreateStream, AuthenticateAsClient, WriteByte and
        /// CloseStream in that order.
        /// </summary>
        public interface INegotiateActiveDirectory
        {
            void CreateStream(Stream innerStream, bool leaveInnerStreamOpen);
            void AuthenticateAsClient();
            void WriteByte(byte b);
            void CloseStream();
        }

        /// <summary>
        /// Maps a cloud server to a concrete host, port and optional organization credentials.
        /// SendAndWaitWithRetry calls OrganizationMigratedToNewLocation after a migration error or
        /// a DNS failure on a cloud server, and its log text describes this as cleaning up the
        /// cached organization information.
        /// </summary>
        public interface IResolveCloudServer
        {
            bool TryResolve(
                PlasticServer server, out string host, out int port,
                out Credentials creds, out string error);

            void OrganizationMigratedToNewLocation(PlasticServer cloudServer);
        }

        /// <summary>
        /// NegotiateStream-backed implementation; CreateStream must run before the other members,
        /// because until then mNegotiateStream is null.
        /// </summary>
        public class ClientSideNegotiateActiveDirectory : INegotiateActiveDirectory
        {
            void INegotiateActiveDirectory.CreateStream(
                Stream innerStream, bool leaveInnerStreamOpen)
            {
                // The caller passes true for leaveInnerStreamOpen, so closing this stream leaves
                // the connection's own stream usable.
                mNegotiateStream = new NegotiateStream(innerStream, leaveInnerStreamOpen);
            }

            void INegotiateActiveDirectory.AuthenticateAsClient()
            {
                mNegotiateStream.AuthenticateAsClient();
            }

            void INegotiateActiveDirectory.WriteByte(byte b)
            {
                mNegotiateStream.WriteByte(b);
            }

            void INegotiateActiveDirectory.CloseStream()
            { 
                mNegotiateStream.Close();
            }

            NegotiateStream mNegotiateStream = null;
        }

        /// <summary>
        /// Production factory and the only one that sets the DNS resolver needed by the Wake-on-LAN
        /// path, the connection timeout, the Active Directory negotiator and the in-use connection
        /// list.
        /// </summary>
        public static ClientTransport Create(
            ClientTransport.ISslSupportByServer support,
            ClientTransport.ICallCtxMsgVersionSupportedByServer ctxMsgVersionSupport,
            FlexibleBufferPool lz4BufferPool,
            bool bCheckSslCertificateRevocation,
            ClientTransport.INegotiateActiveDirectory negotiateActiveDirectory,
            DnsResolveNameToIp dnsNameToIp,
            int connTimeoutMsec,
            ClientTransport.IResolveCloudServer resolveCloudServer,
            InUseConnections inUseConnections)
        {
            return new ClientTransport(
                new ConnectionCreator(dnsNameToIp),
                dnsNameToIp,
                support,
                new CallCtxMessageObjCreator(),
                ctxMsgVersionSupport,
                lz4BufferPool,
                bCheckSslCertificateRevocation,
                negotiateActiveDirectory,
                connTimeoutMsec,
                resolveCloudServer,
                inUseConnections);
        }

        /// <summary>
        /// Test factories pass null for most collaborators. The null checks on version support, SSL
        /// support and the in-use list make those features no-ops, a null mDnsNameToIp stops the
        /// Wake-on-LAN path, and a null resolver skips cloud resolution in DoGetConnection.
        /// </summary>
        public static ClientTransport CreateForTesting(
            IConnectionCreator connCreator,
            FlexibleBufferPool lz4BufferPool)
        {
            return new ClientTransport(
                connCreator,
                null,
                null,
                new CallCtxMessageObjCreator(),
                null,
                lz4BufferPool,
                false,
                null,
                0,
                null,
                null);
        }

        /// <summary>
        /// Same test setup, but with a cloud resolver so the cloud host resolution and migration
        /// paths run; no LZ4 buffer pool is set.
        /// </summary>
        public static ClientTransport CreateForTestingWithResolveCloudServer(
            IConnectionCreator connCreator,
            ClientTransport.IResolveCloudServer resolveCloudServer)
        {
            return new ClientTransport(
                connCreator,
                null,
                null,
                new CallCtxMessageObjCreator(),
                null,
                null,
                false,
                null,
                0,
                resolveCloudServer,
                null);
        }

        /// <summary>
        /// Lets a test replace the message creator and version store to drive the version downgrade
        /// paths of SendAndWait.
        /// </summary>
        public static ClientTransport CreateForTesting(
            IConnectionCreator connCreator,
            ICallCtxMsgObjCreator creator,
            ClientTransport.ICallCtxMsgVersionSupportedByServer ctxMsgVersionSupport,
            FlexibleBufferPool lz4BufferPool)
        {
            return new ClientTransport(
                connCreator,
                null,
                null,
                creator,
                ctxMsgVersionSupport,
                lz4BufferPool,
                false,
                null,
                0,
                null,
                null);
        }

        /// <summary>
        /// Lets a test fix the SSL mode that StartSslConnection sees.
        /// </summary>
        public static ClientTransport CreateForTesting(
            IConnectionCreator connCreator,
            ClientTransport.ISslSupportByServer sslSupport,
            FlexibleBufferPool lz4BufferPool)
        {
            return new ClientTransport(
                connCreator,
                null,
                sslSupport,
                new CallCtxMessageObjCreator(),
                null,
                lz4BufferPool,
                false,
                null,
                0,
                null,
                null);
        }

        /// <summary>
        /// Becomes true on the first retry or Wake-on-LAN attempt and is never reset.
        /// </summary>
        public bool IsInMethodRetryForTesting()
        {
            return mbIsInMethodRetryForTesting;
        }

        private ClientTransport(
            IConnectionCreator connCreator,
            DnsResolveNameToIp dnsNameToIp,
            ClientTransport.ISslSupportByServer sslSupport,
            ICallCtxMsgObjCreator ctxMsgCreator,
            ClientTransport.ICallCtxMsgVersionSupportedByServer ctxMsgSupport,
            FlexibleBufferPool lz4BufferPool,
            bool bCheckSslCertificateRevocation,
            ClientTransport.INegotiateActiveDirectory negotiateActiveDirectory,
            int connTimeoutMsec,
            ClientTransport.IResolveCloudServer resolveCloudServer,
            InUseConnections inUseConnections)
        {
            mConnectionCreator = connCreator;
            mDnsNameToIp = dnsNameToIp;
            mSslSupport = sslSupport;
            mCtxMsgCreator = ctxMsgCreator;
            mCtxMsgVersionSupport = ctxMsgSupport;
            mLz4BufferPool = lz4BufferPool;
            mbCheckSslCertificateRevocation = bCheckSslCertificateRevocation;
            mNegotiateActiveDirectory = negotiateActiveDirectory;
            mConnTimeoutMsec = connTimeoutMsec;
            mResolveCloudServer = resolveCloudServer;
            mInUseConnections = inUseConnections;
        }

        /// <summary>
        /// Snapshot of a connection's cumulative counters; SendAndWait takes one before and one
        /// after a call and logs the differences.
        /// </summary>
        internal struct CallStats
        {
            internal long SentBytes;
            internal long RecvBytes;
            internal long SentMsec;
            internal long RecvMsec;
            internal long CompressMsec;
            internal long UncompressMsec;
        }

        /// <summary>
        /// Times the whole call, including every retry, and logs the elapsed milliseconds with the
        /// method and server URL even when the call throws.
        /// </summary>
        public void InvokeMethod(
            PlasticServer server,
            PlasticMethods method,
            Credentials creds,
            INetworkMessage msg,
            INetworkMessage response)
        {
            // TickCount is an int that wraps, but the unchecked int subtraction below still gives
            // the correct elapsed time across one wrap.
            int lInit = Environment.TickCount;
            try
            {
                SendAndWaitWithRetry(
                    server, method, creds, msg, response,
                    mLz4BufferPool, mbCheckSslCertificateRevocation,
                    mNegotiateActiveDirectory,
                    mConnTimeoutMsec,
                    mResolveCloudServer);
            }
            finally
            {
                mLog.DebugFormat(
                    "prt:{0, 8}|{1, -30}|{2}",
                    Environment.TickCount - lInit,
                    method, server.OriginalUrl);
            }
        }

        /// <summary>
        /// Totals across all calls on this transport, fed by BeginCall and EndCall in SendAndWait.
        /// </summary>
        public ulong GetSentBytes()
        {
            return (ulong)mTotalTraffic.GetTotal().SentBytes;
        }

        public ulong GetRecvBytes()
        {
            return (ulong)mTotalTraffic.GetTotal().RecvBytes;
        }

        /// <summary>
        /// The loop ends only by returning after a successful SendAndWait or by throwing. A
        /// migration error notifies the resolver and retries. Any other error goes to
        /// InvokeMethodRetry.HandleRetry first and then to the Wake-on-LAN path.
        /// </summary>
        void SendAndWaitWithRetry(
            PlasticServer server,
            PlasticMethods method,
            Credentials creds,
            INetworkMessage msg,
            INetworkMessage response,
            FlexibleBufferPool lz4BufferPool,
            bool bCheckSslCertificateRevocation,
            ClientTransport.INegotiateActiveDirectory negotiateActiveDirectory,
            int connTimeoutMsec,
            ClientTransport.IResolveCloudServer resolveCloudServer)
        {
            // Counts retries granted by HandleRetry; it is passed back to HandleRetry and reported
            // to NotifySuccess.
            uint tryCount = 0;
            // Bounds the Wake-on-LAN path: packets are sent while the count is 0, 1 and 2, so a
            // fourth unreachable failure is rethrown.
            uint wolRetryCount = 0;
            // Once set, it stays set, and GetConnection then rejects any reused connection, so a
            // retried write always runs on a newly created one.
            bool bRetryWriteMethod = false;

            while (true)
            {
                try
                {
                    SendAndWait(
                        server, method, creds, msg, response, bRetryWriteMethod, lz4BufferPool,
                        bCheckSslCertificateRevocation, negotiateActiveDirectory,
                        connTimeoutMsec, resolveCloudServer);

                    // Reached only after a successful send and response, so only hosts that
                    // answered are recorded.
                    InvokeMethodRetry.AddRecentConnection(server.Host);

                    // Success on the first try is not reported; success after N retries reports N.
                    if (tryCount > 0)
                    {
                        InvokeMethodRetry.NotifySuccess(
                            server.OriginalUrl + "." + method.ToString(), tryCount);
                    }

                    return;
                }
                catch (CmOrganizationMigratedException ex)
                {
                    mLog.InfoFormat(
                        "Organization migrated to new location. Will try to find the new location by repeating the method: {0}",
                        ex.Organization);

                    resolveCloudServer.OrganizationMigratedToNewLocation(server);
                    continue;
                }
                catch (Exception ex)
                {
                    // For a cloud server, a DNS failure also clears the organization information,
                    // so the next DoGetConnection resolves it again. Processing then falls through
                    // to the normal retry decision.
                    if (ex is DnsResolveNameToIp.PlasticDnsSocketException)
                    {
                        if (server.IsCloud)
                        {
                            mLog.InfoFormat(
                                "Can't resolve the IP for cloud server organization {0}. "
                                + "Will clean up the cached organization information to "
                                + "force  to retrieve it again in the next call. {1}",
                                    server.Organization, ex.Message);

                            resolveCloudServer.OrganizationMigratedToNewLocation(server);
                        }
                    }

                    // The retry type comes from the method: DontRetry methods rethrow unless
                    // HandleRetry accepted them, and Write methods force a new connection on the
                    // next attempt.
                    InvokeMethodRetry.RetryType retryType = GetMethodRetryType.Get(method);

                    // Key is the server URL plus the method name; the same key is used for
                    // NotifySuccess.
                    string retryId = server.OriginalUrl + "." + method.ToString();
                    if (InvokeMethodRetry.HandleRetry(
                        retryType, ex, retryId, server, mDnsNameToIp, tryCount))
                    {
                        tryCount++;
                        mbIsInMethodRetryForTesting = true;

                        if (retryType == InvokeMethodRetry.RetryType.Write)
                            bRetryWriteMethod = true;

                        continue;
                    }

                    // From here on is the Wake-on-LAN path. It runs only for a retryable error
                    // that means the server is unreachable, with fewer than three attempts made, a
                    // DNS resolver present, and the server's MAC address found in the local ARP
                    // table.
                    if (retryType == InvokeMethodRetry.RetryType.DontRetry)
                        throw;

                    if (!CmSocketError.IsUnreachableServerError(ex))
                        throw;

                    if (wolRetryCount > 2)
                        throw;

                    if (mDnsNameToIp == null)
                        throw;

                    IPAddress serverAddress = mDnsNameToIp.Resolve(server.Host);

                    PhysicalAddress serverMac;
                    // No ARP entry means the server is not on the local network, so waking it by
                    // broadcast is not attempted.
                    if (!GetArpTable.TryGetPhysicalAddress(serverAddress, out serverMac))
                        throw;

                    mLog.InfoFormat(
                        "Could not contact {0}, but it is in the local network" +
                        " so we're going to retry sending a Wake On Lan, wait 1 second and retry",
                        server.OriginalUrl);

                    try
                    {
                        SendWakeOnLan.Send(serverMac);
                    }
                    catch (Exception sendWOLEx)
                    {
                        mLog.ErrorFormat(
                            "Error trying to send WOL package. {0}",
                            sendWOLEx.Message);
                        // If the packet cannot be sent, the caller gets the original call error,
                        // not the send error.
                        throw ex;
                    }

                    //I know this sucks, but there's no other way to be good citizen
                    //and wait for the device to wake-up
                    wolRetryCount++;
                    // Pauses one second to give the machine time to wake before the method is
                    // retried.
                    Thread.Sleep(1000);

                    mbIsInMethodRetryForTesting = true;

                    if (retryType == InvokeMethodRetry.RetryType.Write)
                        bRetryWriteMethod = true;

                    continue;
                }
            }
        }

        /// <summary>
        /// One attempt on one connection. The inner loop rewrites the same request on that
        /// connection after a call context version error and returns or throws in every other case.
        /// The connection is always released in the finally.
        /// </summary>
        void SendAndWait(
            PlasticServer plasticServer,
            PlasticMethods method,
            Credentials creds,
            INetworkMessage msg,
            INetworkMessage response,
            bool bRetryWriteMethod,
            FlexibleBufferPool lz4BufferPool,
            bool bCheckSslCertificateRevocation,
            ClientTransport.INegotiateActiveDirectory negotiateActiveDirectory,
            int connTimeoutMsec,
            ClientTransport.IResolveCloudServer resolveCloudServer)
        {
            PlasticStopwatch totalWatch = PlasticStopwatch.StartNew();

            // Collects change message version errors from the server; on the next pass each one
            // sets the version used for its change type.
            List<CmCallContextChangeVersionNotSupportedException> callCtxChgVersionEx =
                new List<CmCallContextChangeVersionNotSupportedException>();

            // Set when the server rejects the full call context version; it makes the next pass
            // resend the full context at the version the server reported.
            CmCallContextMessageVersionNotSupportedException callCtxVersionException = null;

            // Built once per attempt and reused on later passes. GetChangesInCallContext has
            // already updated the connection's record, so computing it again would return no
            // changes.
            List<ICtxChangeMsg> ctxMessages = null;

            IPlasticProtocolClientConnection conn = null;

            CallStats statsAtStart;
            Traffic trafficAtBeginCall;

            long serializationMsecs = 0;
            long deserializationMsecs = 0;

            PlasticStopwatch serializationWatch = PlasticStopwatch.StartNew();
            bool bIsNewConnection;
            try
            {
                // creds is passed by reference because cloud resolution may replace it with
                // organization credentials, and those are then used for the call context.
                conn = GetConnection(
                    plasticServer,
                    bRetryWriteMethod,
                    lz4BufferPool,
                    bCheckSslCertificateRevocation,
                    connTimeoutMsec,
                    resolveCloudServer,
                     ref creds,
                     out trafficAtBeginCall,
                     out statsAtStart,
                     out bIsNewConnection);
            }
            catch(Exception ex)
            {
                mLog.ErrorFormat(
                    "Exception obtaining connection to {0}. {1}",
                    plasticServer.OriginalUrl,
                    ex.Message);

                if(conn != null)
                    CancelConnection(conn);

                throw;
            }

            try
            {
                while (true)
                {
                    // Restarted on each pass so the time spent rewriting the request after a
                    // version error is counted too.
                    serializationWatch.RestartIfNotRunning();

                    // Writer position before this pass; the bytes written since then are what the
                    // server is told to discard. For example, a count of 1000 before and 1300
                    // after discards 300 bytes.
                    int iInitSendBytes = conn.GetWriter().GetWrittenBytes();

                    // A full call context is sent on the first pass of a new connection, and again
                    // after a call context version error sets this flag back to true.
                    if (bIsNewConnection)
                    {
                        SendCallContextOnConnectionCreation(plasticServer, creds, conn, callCtxVersionException);
                        bIsNewConnection = false;
                    }

                    if (ctxMessages == null)
                        ctxMessages = GetChangesInCallContext(creds, conn);

                    // Each change is framed as its own ChangeInCallContext call written ahead of
                    // the real method, so the server applies the changes before the method runs.
                    SerializeChangesInCallContext(
                        conn.ProtocolVersion, plasticServer,
                        conn.GetWriter(), ctxMessages, callCtxChgVersionEx,
                        mCtxMsgVersionSupport);

                    // The request body is the method id followed by the serialized message, after
                    // any context messages written above.
                    WriteMethod(method, conn.ProtocolVersion, conn.GetWriter());
                    msg.Serialize(conn.GetWriter());

                    // Compression time was already being computed from the call context,
                    // so subtract compression time and send time diff from the total time

                    serializationMsecs += serializationWatch.Stop()
                        - (conn.GetSentMsec() - statsAtStart.SentMsec)
                        - (GetLz4Times.FromWriterCompressMsec(conn.GetWriter())
                            - statsAtStart.CompressMsec);

                    // Nothing is guaranteed to reach the server before this flush, so the response
                    // read below must come after it.
                    conn.GetWriter().Flush();

                    // When NegotiateActiveDirectory returns false, the byte it read instead of 40
                    // is used as the response code, and no further byte is read.
                    bool bExpectResponse = true;
                    byte responseCode = 255;
                    // GetSeid version 1 runs an Active Directory handshake on the raw stream
                    // before the normal response code arrives.
                    if (method == PlasticMethods.GetSeid &&
                        ((GetSEIDMessage)msg).Version == 1)
                    {
                        bExpectResponse = NegotiateActiveDirectory(
                            conn.GetReader(), conn.GetWriter(),
                            negotiateActiveDirectory,
                            out responseCode);
                    }

                    if (bExpectResponse)
                        responseCode = SafeReadByteResponseCode(conn.GetReader(), plasticServer, method);

                    // A clear top bit means success: 0x05 is a success and 0x85 is an error.
                    if (IsSuccessfulResponse(responseCode))
                    {
                        PlasticStopwatch deserializationWatch = PlasticStopwatch.StartNew();

                        // Decompression time is already being computed in the call context,
                        // so subtract compression time and send time diff from the total time

                        long recvMsecsAtStart = conn.GetRecvMsec();
                        long decompressMsecsAtStart =
                            GetLz4Times.FromWriterUncompressMsec(conn.GetWriter());

                        // The low four bits of the response code are pushed back as a peek byte,
                        // so the response deserializer reads them first; a code of 0x23 gives a
                        // peek byte of 0x03.
                        SafeDeserializeResponse(
                            conn.GetReader(), responseCode, response, plasticServer, method);

                        // The result excludes receive time and LZ4 decompression time spent during
                        // deserialization, which are taken from the connection and writer
                        // counters.
                        deserializationMsecs = deserializationWatch.Stop()
                            - (conn.GetRecvMsec() - recvMsecsAtStart)
                            - (GetLz4Times.FromWriterUncompressMsec(conn.GetWriter())
                                - decompressMsecsAtStart);

                        return;
                    }

                    // The server's error is rebuilt as an exception object here and thrown, or
                    // handled, below.
                    Exception ex = SafeDeserializeException(
                        responseCode, conn.ProtocolVersion, conn.GetReader(), plasticServer, method);

                    if (IsVersionException(ex))
                    {
                        mLog.DebugFormat("Version exception invoking {0}. {1}", method, ex.Message);

                        // With an SSL stream in the reader stack, the discard-and-rewrite path is
                        // not used: the connection is cancelled and the version error propagates.
                        if (StreamStack.ContainsSslStream(conn.GetReader()))
                        {
                            CancelConnection(conn);
                            throw ex;
                        }

                        // Tells the server to skip the rejected bytes written in this pass, so the
                        // same connection can carry the rewritten request.
                        SendMessageToDiscardPendingInput(
                            conn.GetWriter(),
                            conn.GetWriter().GetWrittenBytes() - iInitSendBytes);

                        conn.GetWriter().Flush();

                        if (ex is CmCallContextChangeVersionNotSupportedException)
                        {
                            callCtxChgVersionEx.Add(ex as CmCallContextChangeVersionNotSupportedException);
                            // Loops to rewrite the request, with the rejected change type lowered
                            // to the version the server reported.
                            continue;
                        }
                        else if (ex is CmCallContextMessageVersionNotSupportedException)
                        {
                            // Loops to resend the full call context at the version the server
                            // reported, followed by the rest of the request.
                            bIsNewConnection = true;
                            callCtxVersionException = ex as CmCallContextMessageVersionNotSupportedException;
                            continue;
                        }
                        else if (ex is MethodVersion.MethodVersionNotSupportedException)
                        {
                            ((MethodVersion.MethodVersionNotSupportedException)ex).SetMethod(method);
                            throw ex;
                        }
                        else if (conn.ProtocolVersion == 0 &&
                            ex is MethodVersion.MethodNotFoundException)
                        {
                            // We are sure that we are running the initial version so the translation
                            // from plastic methods is the same as the one in the initial version
                            ushort serverMethodNotFound =
                                ((MethodVersion.MethodNotFoundException)ex).MethodNotFound;

                            PlasticMethodsVersion0 expectedMethodNotFound;
                            if (!ConvertPlasticMethods.TryToVersion0(method, out expectedMethodNotFound) ||
                                ((byte)expectedMethodNotFound) != serverMethodNotFound)
                            {
                                mLog.ErrorFormat(
                                    "The method not found received by the server '{0}' is not the"
                                    + " one sent by the client '{1}'.",
                                    serverMethodNotFound, (ushort)expectedMethodNotFound);
                            }

                            throw new MethodVersion.MethodNotFoundException((ushort)method);
                        }
                    }
                    else if (ex is CmOrganizationMigratedException)
                    {
                        // The connection is cancelled so it is not reused, and
                        // SendAndWaitWithRetry then sends the organization to the resolver and
                        // retries.
                        CancelConnection(conn);
                        throw ex;
                    }

                    throw ex;
                }
            }
            catch (IOException ex)
            {
                KnownRecoverableException toThrow;
                if (KnownRecoverableException.IsKnownRecoverableException(
                    ex, conn, out toThrow))
                {
                    throw toThrow;
                }

                throw;
            }
            finally
            {
                // Runs on success and on failure once a connection exists. It adds this call's
                // traffic to the totals, logs per-call deltas for bytes, send and receive time,
                // serialization, deserialization and compression, then releases the connection.
                mTotalTraffic.EndCall(conn, trafficAtBeginCall);
                CallStats statsAtEnd = CallStatsFromConnection(conn);

                mCallLog.DebugFormat(
                    "protocol:{0, -12} sec:{1,-4} sentb:{2, 8}|sendt:{3, 4}|recb:{4,8}|rect:{5,4}|prt:{6,8}|sert:{7,4}|dest:{8,4}|zip:{9,4}|{10,16}|{11}",
                    "plasticproto",
                    plasticServer.Protocol,
                    statsAtEnd.SentBytes - statsAtStart.SentBytes,
                    statsAtEnd.SentMsec - statsAtStart.SentMsec,
                    statsAtEnd.RecvBytes - statsAtStart.RecvBytes,
                    statsAtEnd.RecvMsec - statsAtStart.RecvMsec,
                    totalWatch.Stop(),
                    serializationMsecs,
                    deserializationMsecs,
                    (statsAtEnd.CompressMsec - statsAtStart.CompressMsec) + (statsAtEnd.UncompressMsec - statsAtStart.UncompressMsec),
                    plasticServer.OriginalUrl,
                    method);

                ReleaseConnection(conn);
                statsAtStart = statsAtEnd;
            }
        }

        /// <summary>
        /// On protocol versions above 0 the method id is written as two bytes. On version 0 it is
        /// written as one byte from the version-0 mapping, and a method that has no version-0 code
        /// throws MethodNotFoundException.
        /// </summary>
        static void WriteMethod(
            PlasticMethods method,
            byte protocolVersion,
            PlasticBinaryWriter writer)
        {
            if (protocolVersion > 0)
            {
                writer.WriteUInt16((ushort)method);
            }
            else
            {
                PlasticMethodsVersion0 methodVersion0;
                if (ConvertPlasticMethods.TryToVersion0(method, out methodVersion0))
                {
                    writer.WriteByte((byte)methodVersion0);
                }
                else
                    throw new MethodVersion.MethodNotFoundException((ushort)method);
            }
        }

        /// <summary>
        /// Bit 7 of the response code marks an error; any value from 0 to 127 is a success.
        /// </summary>
        static bool IsSuccessfulResponse(byte responseCode)
        {
            return (responseCode >> 7) == 0;
        }

        /// <summary>
        /// These four exception types are the ones SendAndWait gives the discard handling and
        /// per-type treatment; any other error is thrown directly.
        /// </summary>
        static bool IsVersionException(Exception e)
        {
            return e is MethodVersion.MethodVersionNotSupportedException ||
                e is MethodVersion.MethodNotFoundException ||
                e is CmCallContextChangeVersionNotSupportedException ||
                e is CmCallContextMessageVersionNotSupportedException;
        }

        /// <summary>
        /// Reads the single response code byte; on failure it logs the error, including the inner
        /// exception's message, then rethrows.
        /// </summary>
        byte SafeReadByteResponseCode(
            PlasticBinaryReader reader,
            PlasticServer plasticServer,
            PlasticMethods method)
        {
            try
            {
                return reader.ReadByte();
            }
            catch (Exception e)
            {
                string errorMsg = e.Message;
                if (e.InnerException != null)
                {
                    errorMsg += " - Inner Exception = " + e.InnerException.Message;
                }
                // make it noisy on purpose so the support team can get the right info
                mLog.ErrorFormat(
                    "There was a problem reading response code for {0} from {1}. {2}",
                    method.ToString(), plasticServer.OriginalUrl, errorMsg);

                throw;
            }
        }

        /// <summary>
        /// Pushes back the low bits of the response code before deserializing, so the response sees
        /// the whole payload; failures are logged with the method and URL and rethrown.
        /// </summary>
        void SafeDeserializeResponse(
            PlasticBinaryReader reader,
            byte responseCode,
            INetworkMessage response,
            PlasticServer plasticServer,
            PlasticMethods method)
        {
            try
            {
                reader.AddPeekByte((byte)(responseCode & 15));
                response.Deserialize(reader);
            }
            catch (Exception e)
            {
                // make it noisy on purpose so the support team can get the right info
                mLog.ErrorFormat(
                    "There was a problem deserializing method response for {0} from {1}. {2}",
                    method.ToString(), plasticServer.OriginalUrl, e.Message);

                throw;
            }
        }

        /// <summary>
        /// A failure while decoding the error itself is logged and rethrown, replacing the server's
        /// error.
        /// </summary>
        static Exception SafeDeserializeException(
            byte responseCode,
            byte protocolVersion,
            PlasticBinaryReader reader,
            PlasticServer plasticServer,
            PlasticMethods method)
        {
            try
            {
                return ExceptionSerialization.DeserializeErrorResponse(
                    responseCode, protocolVersion, reader);
            }
            catch (Exception e)
            {
                // make it noisy on purpose so the support team can get the right info
                mLog.ErrorFormat(
                    "There was a problem deserializing exception response for {0} from {1}. {2}",
                    method.ToString(), plasticServer.OriginalUrl, e.Message);

                throw;
            }
        }

        /// <summary>
        /// A reused connection is returned as it is, unless a write is being retried. A new
        /// connection first goes through SSL setup or plain capability negotiation and is then
        /// reported as newly created, which makes SendAndWait send the full call context.
        /// </summary>
        IPlasticProtocolClientConnection GetConnection(
            PlasticServer plasticServer,
            bool bRetryWriteMethod,
            FlexibleBufferPool lz4BufferPool,
            bool bCheckSslCertificateRevocation,
            int connTimeoutMillisec,
            ClientTransport.IResolveCloudServer resolveCloudServer,
            ref Credentials creds,
            out Traffic trafficAtStart,
            out CallStats callStatsAtStart,
            out bool bIsNewlyCreated
            )
        {
            IPlasticProtocolClientConnection conn = DoGetConnection(
                plasticServer,
                mConnectionCreator,
                mInUseConnections,
                connTimeoutMillisec,
                bCheckSslCertificateRevocation,
                resolveCloudServer,
                ref creds);

            // Snapshot taken before the call so the logged deltas exclude earlier traffic on the
            // pooled connection.
            callStatsAtStart = CallStatsFromConnection(conn);

            trafficAtStart = mTotalTraffic.BeginCall(conn);

            if (!conn.IsNewlyCreated())
            {
                if (bRetryWriteMethod)
                {
                    mLog.InfoFormat("Trying to connect to {0} with RetryWrite set obtained an existing connection. Will cancel it and retry again",
                        plasticServer.OriginalUrl);
                    CancelConnection(conn);
                    // A retried write must not run on a reused connection, so the connection is
                    // cancelled and a TryAgain socket error makes the retry loop treat this as a
                    // failed attempt.
                    throw new SocketException((int)SocketError.TryAgain);
                }

                bIsNewlyCreated = false;
                return conn;
            }

            // SSL applies only to the "ssl" and "sudt" protocols; every other protocol goes
            // straight to capability negotiation.
            if (UseSsl(plasticServer))
            {
                StartSslConnection(
                    plasticServer,
                    bRetryWriteMethod,
                    lz4BufferPool,
                    bCheckSslCertificateRevocation,
                    connTimeoutMillisec,
                    resolveCloudServer,
                    ref conn,
                    ref creds);
            }
            else
            {
                CapabilityNegotiation.Negotiate(
                    mInUseConnections, plasticServer,
                    conn, bRetryWriteMethod, lz4BufferPool, bCheckSslCertificateRevocation);
            }

            bIsNewlyCreated = true;
            return conn;
        }

        /// <summary>
        /// Used when the connection must not be reused: after an SSL version error, a migration
        /// error or a failed SSL upgrade.
        /// </summary>
        void CancelConnection(IClientConnection conn)
        {
            RemoveConnectionFromInUseList(conn);
            conn.Cancel();
        }

        /// <summary>
        /// Used at the end of every SendAndWait; both paths first drop the connection from the
        /// in-use list.
        /// </summary>
        void ReleaseConnection(IClientConnection conn)
        {
            RemoveConnectionFromInUseList(conn);
            conn.Release();
        }

        /// <summary>
        /// The in-use list is optional, and test factories leave it null.
        /// </summary>
        void RemoveConnectionFromInUseList(IClientConnection conn)
        {
            if (mInUseConnections == null)
                return;

            mInUseConnections.Remove(conn);
        }

        /// <summary>
        /// Resolves a cloud server to its current host and port, takes a connection from the pool,
        /// and registers it as in use. A connection that does not speak this protocol is released
        /// and causes an exception.
        /// </summary>
        static IPlasticProtocolClientConnection DoGetConnection(
            PlasticServer plasticServer,
            IConnectionCreator connCreator,
            InUseConnections inUseConnections,
            int connTimeoutMillisec,
            bool bCheckSslCertificateRevocation,
            ClientTransport.IResolveCloudServer resolveCloudServer,
            ref Credentials creds)
        {
            if (resolveCloudServer != null && plasticServer.IsCloud)
            {
                string host;
                int port;
                string error;
                Credentials organizationCreds;

                if (!resolveCloudServer.TryResolve(
                        plasticServer, out host, out port, out organizationCreds, out error))
                {
                    throw new CmException(
                        "CANT_RESOLVE_REGION_FOR_CLOUD_ORGANIZATION",
                        plasticServer.OriginalUrl,
                        error);
                }

                // Updates the server object itself, so later code using this PlasticServer sees
                // the resolved host and port.
                plasticServer.SetHostAndPortForCloudServer(host, port);

                // Organization credentials returned by the resolver override the caller's
                // credentials for this call.
                if (organizationCreds != null)
                    creds = organizationCreds;
            }

            IClientConnection conn = ClientConnectionPool.GetConnection(
                plasticServer,
                connCreator,
                connTimeoutMillisec,
                bCheckSslCertificateRevocation
                );

            // Registered before the type check; the failure branch below removes it again, so the
            // list does not keep a rejected connection.
            if (inUseConnections != null)
                inUseConnections.Add(conn);

            if (!(conn is IPlasticProtocolClientConnection))
            {
                if (inUseConnections != null)
                    inUseConnections.Remove(conn);

                conn.Release();
                throw new Exception(
                    string.Format(
                        "Unable to create a Plastic Protocol connection to {0}",
                        plasticServer.OriginalUrl));
            }

            return conn as IPlasticProtocolClientConnection;
        }

        /// <summary>
        /// The discard request is the DiscardSequence bytes followed by an 8-byte count of bytes
        /// for the server to skip.
        /// </summary>
        static void SendMessageToDiscardPendingInput(
            PlasticBinaryWriter writer,
            long bytesToDiscard)
        {
            writer.WriteBytes(InputDiscarder.DiscardSequence);
            writer.WriteInt64(bytesToDiscard);

            mLog.DebugFormat(
                "SendMessageToDiscardPendingInput - {0} bytes",
                bytesToDiscard);
        }

        static bool UseSsl(PlasticServer plasticServer)
        {
            return plasticServer.Protocol == "ssl" || plasticServer.Protocol == "sudt";
        }

        /// <summary>
        /// Sends the full call context. The version is chosen in this order: the version from a
        /// rejection on this call, which is also stored per server; else a stored version for the
        /// server; else the creator's default.
        /// </summary>
        void SendCallContextOnConnectionCreation(
            PlasticServer server,
            Credentials creds,
            IPlasticProtocolClientConnection conn,
            CmCallContextMessageVersionNotSupportedException ctxVersionException)
        {
            ICmCallContextMessage msg = mCtxMsgCreator.CreateCtxMsg();

            msg.Initialize(
                CmCallContext.Current.GetCurrentTransaction(),
                CmEnvironment.MachineName,
                server.Organization,
                CmCallContext.ForTransport.GetSecurityContext(),
                creds,
                CmCallContext.Current.GetVersion(),
                mAssemblyVersion,
                CmCallContext.ForTransport.GetImportAuthor());

            if (ctxVersionException != null)
            {
                msg.SetVersion(ctxVersionException.MaxVersionSupported);

                if (mCtxMsgVersionSupport != null)
                {
                    mCtxMsgVersionSupport.SetCallContextMsgSupportedVersion(
                        server, ctxVersionException.MaxVersionSupported);
                }
            }
            else if(mCtxMsgVersionSupport != null)
            {
                byte maxVersionSupported;
                if (mCtxMsgVersionSupport.GetCallContextMsgSupportedVersion(
                    server, out maxVersionSupported))
                {
                    msg.SetVersion(maxVersionSupported);
                }
            }

            msg.Serialize(conn.GetWriter());

            mLog.Debug("CmCallContext sent to server on connection creation");

            // Records the values actually serialized, taken from the message, so later change
            // detection compares against what the server really received.
            conn.SetCallContextSentToServer(
                msg.CurrentTransaction,
                msg.SecurityCtx,
                msg.UserCredentials,
                msg.ImportAuthor);
        }

        /// <summary>
        /// Builds up to three change messages, for transaction, security context and credentials,
        /// in that order. The connection's record is updated for each before it is written.
        /// </summary>
        List<ICtxChangeMsg> GetChangesInCallContext(
            Credentials creds,
            IPlasticProtocolClientConnection conn)
        {
            List<ICtxChangeMsg> ctxMessages = new List<ICtxChangeMsg>();

            if (conn.GetCallContext().TransactionChanged())
            {
                ITransactionCtxChange msg = mCtxMsgCreator.CreateTransCtxChangeMsg();

                msg.SetTransactionId(CmCallContext.Current.GetCurrentTransaction());

                mLog.InfoFormat(
                    "CmCallContext CurrentTransaction changed and will be sent to server {0}",
                    msg.GetTransactionId());

                conn.GetCallContext().Update(msg.GetTransactionId());

                ctxMessages.Add((ICtxChangeMsg)msg);
            }

            if (conn.GetCallContext().SecurityCtxChanged())
            {
                ISecCtxChange msg = mCtxMsgCreator.CreateSecurityCtxChangeMsg();

                msg.SetSecurityCtx(
                    CmCallContext.ForTransport.GetSecurityContext(),
                    CmCallContext.ForTransport.GetImportAuthor());

                mLog.InfoFormat(
                    "CmCallContext SecurityCtx changed and will be sent to server [{0}]. Author: [{1}]",
                    msg.GetSecurityCtx(),
                    CmCallContext.ForTransport.GetImportAuthor());

                conn.GetCallContext().Update(
                    msg.GetSecurityCtx(),
                    msg.GetImportAuthor());

                ctxMessages.Add((ICtxChangeMsg)msg);
            }

            if (conn.GetCallContext().CredentialsChanged(creds))
            {
                ICredsCtxChange msg = mCtxMsgCreator.CreateCredsCtxChangeMsg();

                msg.SetUserCredentials(creds);

                mLog.InfoFormat(
                    "CmCallContext UserCredentials changed and will be sent to server {0} {1}",
                    msg.GetUserCredentials().Mode,
                    msg.GetUserCredentials().User.Data);

                conn.GetCallContext().Update(msg.GetUserCredentials());

                ctxMessages.Add((ICtxChangeMsg)msg);
            }

            return ctxMessages;
        }

        /// <summary>
        /// Each change is written as a ChangeInCallContext method id, a change type byte and the
        /// change body. A version reported in this call's errors takes priority and is stored per
        /// server; otherwise a stored version is used if there is one.
        /// </summary>
        static void SerializeChangesInCallContext(
            byte protocolVersion,
            PlasticServer server,
            PlasticBinaryWriter writer,
            List<ICtxChangeMsg> changes,
            List<CmCallContextChangeVersionNotSupportedException> exceptions,
            ClientTransport.ICallCtxMsgVersionSupportedByServer ctxMsgVersionSupport)
        {
            foreach (ICtxChangeMsg change in changes)
            {
                WriteMethod(PlasticMethods.ChangeInCallContext, protocolVersion, writer);

                writer.WriteByte((byte)change.GetType());

                CmCallContextChangeVersionNotSupportedException ex =
                    CmCallContextChangeVersionNotSupportedException.Get(
                        change.GetType(), exceptions);

                if (ex != null)
                {
                    change.SetVersion(ex.MaxVersionSupported);

                    if(ctxMsgVersionSupport != null)
                        ctxMsgVersionSupport.SetChgMsgSupportedVersion(
                            server, change.GetType(), ex.MaxVersionSupported);
                }
                else
                {
                    byte maxVersionSupported;
                    if (ctxMsgVersionSupport != null && 
                        ctxMsgVersionSupport.GetChgMsgSupportedVersion(
                            server, change.GetType(), out maxVersionSupported))
                    {
                        change.SetVersion(maxVersionSupported);
                    }
                }

                change.Serialize(writer);
            }
        }

        /// <summary>
        /// Reads cumulative counters from the connection and the LZ4 compress and uncompress times
        /// from its writer.
        /// </summary>
        static CallStats CallStatsFromConnection(IPlasticProtocolClientConnection conn)
        {
            CallStats result;
            result.SentBytes = conn.GetSentBytes();
            result.RecvBytes = conn.GetRecvBytes();
            result.SentMsec = conn.GetSentMsec();
            result.RecvMsec = conn.GetRecvMsec();

            GetLz4Times.FromWriter(
                conn.GetWriter(),
                out result.CompressMsec,
                out result.UncompressMsec);

            return result;
        }

        /// <summary>
        /// The server sends 40 to accept the handshake. A negotiate stream is then opened over the
        /// reader's inner stream and left open afterwards, authentication runs, byte 7 is written,
        /// and the negotiate stream is closed even on failure. Any byte other than 40 returns false
        /// and becomes the response code.
        /// </summary>
        static bool NegotiateActiveDirectory(
            PlasticBinaryReader reader,
            PlasticBinaryWriter writer,
            ClientTransport.INegotiateActiveDirectory negotiateActiveDirectory,
            out byte readByte)
        {
            mLog.Info("Going to do ActiveDirectory validation during GetSEID");

            readByte = reader.ReadByte();
            if (readByte != 40)
            {
                mLog.Error("Failed to negotiate Active Directory authentication with the server");
                return false;
            }

            negotiateActiveDirectory.CreateStream(
                reader.GetInnerStream(),
                true);

            try
            {
                negotiateActiveDirectory.AuthenticateAsClient();

                negotiateActiveDirectory.WriteByte(7);
            }
            finally
            {
                negotiateActiveDirectory.CloseStream();
            }

            mLog.Info("ActiveDirectory negotiated ok during GetSEID");
            return true;
        }

        /// <summary>
        /// Chooses the SSL setup from the stored per-server mode. When the mode is Unknown, it
        /// finds a working mode and stores it for later connections.
        /// </summary>
        void StartSslConnection(
            PlasticServer plasticServer,
            bool bRetryWriteMethod,
            FlexibleBufferPool lz4BufferPool,
            bool bCheckCertificateRevocation,
            int connTimeoutMillisec,
            ClientTransport.IResolveCloudServer resolveCloudServer,
            ref IPlasticProtocolClientConnection conn,
            ref Credentials creds)
        {
            SslSupportedByServer supportedByServer = GetSslSupportedByServer(
                mSslSupport, plasticServer);

            switch (supportedByServer)
            {
                // The server is known to accept SSL on connect, so the stream is wrapped before
                // negotiation.
                case SslSupportedByServer.RemotingSsl:
                    StartRemotingSsl(
                        plasticServer,
                        conn,
                        bRetryWriteMethod,
                        lz4BufferPool,
                        bCheckCertificateRevocation);
                    break;
                // The server is known to need a plain connection that is then upgraded through
                // negotiation.
                case SslSupportedByServer.UpgradeToSsl:
                    CapabilityNegotiation.NegotiateStartSsl(
                        mInUseConnections, plasticServer, conn,
                        bRetryWriteMethod, lz4BufferPool,
                        bCheckCertificateRevocation);
                    break;
                // Remoting SSL is tried first. On StartSslException the connection is cancelled, a
                // fresh one is taken, and it is upgraded. Only the mode that succeeds is stored.
                case SslSupportedByServer.Unknown:
                    //Try with remoting-ssl
                    //On exception, start tcp connection and negotiate
                    try
                    {
                        StartRemotingSsl(
                            plasticServer,
                            conn,
                            bRetryWriteMethod,
                            lz4BufferPool,
                            bCheckCertificateRevocation);
                        SetSslSupportedByServer(
                            mSslSupport, plasticServer, SslSupportedByServer.RemotingSsl);
                    }
                    catch (StartSsl.StartSslException)
                    {
                        mLog.ErrorFormat(
                            "Failed to negotiate remoting SSL with {0}. Will try starting a TCP connection then switching to SSL",
                            plasticServer.OriginalUrl);

                        CancelConnection(conn);

                        conn = DoGetConnection(
                            plasticServer,
                            mConnectionCreator,
                            mInUseConnections,
                            connTimeoutMillisec,
                            bCheckCertificateRevocation,
                            resolveCloudServer,
                            ref creds);

                        // A reused connection from the pool is returned without negotiation, and
                        // no SSL mode is stored.
                        if (!conn.IsNewlyCreated())
                            break;

                        try
                        {
                            CapabilityNegotiation.NegotiateStartSsl(
                                mInUseConnections, plasticServer, conn,
                                bRetryWriteMethod, lz4BufferPool,
                                bCheckCertificateRevocation);
                        }
                        catch(StartSsl.StartSslException)
                        {
                            // If both modes fail, the second connection is cancelled too and the
                            // upgrade error propagates.
                            CancelConnection(conn);
                            throw;
                        }

                        SetSslSupportedByServer(
                            mSslSupport, plasticServer, SslSupportedByServer.UpgradeToSsl);
                    }
                    break;
            }
        }

        /// <summary>
        /// Wraps the stream in SSL first and then runs capability negotiation over the encrypted
        /// stream.
        /// </summary>
        void StartRemotingSsl(
            PlasticServer plasticServer,
            IPlasticProtocolClientConnection conn,
            bool bRetryWriteMethod,
            FlexibleBufferPool lz4BufferPool,
            bool bCheckCertificateRevocation)
        {
            conn.StackStream(s => StartSsl.Start(plasticServer, s, bCheckCertificateRevocation));

            CapabilityNegotiation.Negotiate(
                mInUseConnections, plasticServer, conn,
                bRetryWriteMethod, lz4BufferPool, bCheckCertificateRevocation);
        }

        /// <summary>
        /// With no store, Unknown makes StartSslConnection probe both modes on every new
        /// connection.
        /// </summary>
        static SslSupportedByServer GetSslSupportedByServer(
            ISslSupportByServer support,
            PlasticServer server)
        {
            if (support == null)
                return SslSupportedByServer.Unknown;

            return support.Get(server);
        }

        /// <summary>
        /// With no store, the mode found is not remembered.
        /// </summary>
        static void SetSslSupportedByServer(
            ISslSupportByServer support,
            PlasticServer server,
            SslSupportedByServer supportedByServer)
        {
            if (support == null)
                return;

            support.Set(server, supportedByServer);
        }

        /// <summary>
        /// Builds and broadcasts a Wake-on-LAN magic packet for the server's MAC address.
        /// </summary>
        static class SendWakeOnLan
        {
            internal static void Send(PhysicalAddress target)
            {
                // The packet is six 0xFF bytes followed by the MAC repeated 16 times; a 6-byte MAC
                // gives 6 + 96 = 102 bytes.
                IEnumerable<byte> header = Enumerable.Repeat(
                    (byte)0xFF, 6);

                IEnumerable<byte> data = Enumerable
                    .Repeat(target.GetAddressBytes(), 16)
                    .SelectMany(mac => mac);

                byte[] datagram = header
                    .Concat(data)
                    .ToArray();

                List<IPAddress> addresses = GetLocalAddresses();
                // Each local IPv4 address is tried in turn as the source, broadcasting to UDP port
                // 9.
                foreach (IPAddress address in addresses)
                {
                    using (UdpClient client = new UdpClient(new IPEndPoint(address, 0)))
                    {
                        try
                        {
                            client.Send(
                                datagram,
                                datagram.Length,
                                new IPEndPoint(IPAddress.Broadcast, 9));

                            // Stops after the first successful send. A failed send is logged and
                            // the next address is tried, and if none works the method returns
                            // without an exception.
                            return;
                        }
                        catch
                        {
                            mLog.WarnFormat(
                                "Error trying to send magic packet to {0} from {1}",
                                target, address);
                        }
                    }
                }
            }

            /// <summary>
            /// Collects IPv4 unicast addresses of interfaces that are up and not loopback; IPv6
            /// addresses are skipped.
            /// </summary>
            private static List<IPAddress> GetLocalAddresses()
            {
                var result = new List<IPAddress>();

                foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (iface.OperationalStatus != OperationalStatus.Up)
                        continue;

                    if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    foreach (UnicastIPAddressInformation ip in iface.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            result.Add(ip.Address);
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// mLog carries protocol and error messages, and mCallLog gets one statistics line per
        /// SendAndWait.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
        static readonly ILog mCallLog = LogManager.GetLogger("ChannelCall");

        // this source code version is the one sent with CmCallContext to diagnose
        // old server versions + new clients
        static short mAssemblyVersion = typeof(ClientTransport).Assembly.GetName().Version.MinorRevision;

        /// <summary>
        /// Shared by every call on this transport; BeginCall and EndCall in SendAndWait add each
        /// call's traffic, and GetSentBytes and GetRecvBytes read the totals.
        /// </summary>
        ClientTransportTotalTraffic mTotalTraffic = new ClientTransportTotalTraffic();

        readonly IConnectionCreator mConnectionCreator;
        readonly DnsResolveNameToIp mDnsNameToIp;
        readonly ClientTransport.ICallCtxMsgVersionSupportedByServer mCtxMsgVersionSupport;
        readonly FlexibleBufferPool mLz4BufferPool;
        readonly bool mbCheckSslCertificateRevocation;
        readonly ClientTransport.INegotiateActiveDirectory mNegotiateActiveDirectory;
        readonly int mConnTimeoutMsec;
        readonly ClientTransport.IResolveCloudServer mResolveCloudServer;
        readonly InUseConnections mInUseConnections;

        /// <summary>
        /// Creates the call context and change messages; the test factories can replace it to
        /// control versions.
        /// </summary>
        ICallCtxMsgObjCreator mCtxMsgCreator;
        readonly ISslSupportByServer mSslSupport;

        /// <summary>
        /// Set by SendAndWaitWithRetry on any retry and read only through
        /// IsInMethodRetryForTesting.
        /// </summary>
        bool mbIsInMethodRetryForTesting = false;
    }
}
