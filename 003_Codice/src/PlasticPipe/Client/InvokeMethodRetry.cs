/*
 * Decides whether a failed remote call should be retried, and if so sleeps for a delay picked by
 * the attempt number before returning. Two classifiers feed the decision. One accepts exceptions
 * already wrapped as KnownRecoverableException. The other inspects SSL, EOF, I/O and socket
 * failures, unwrapping one level of AggregateException and one level of IOException. For some
 * failures the retry also depends on whether the host had a successful connection recorded through
 * AddRecentConnection within the last 60 seconds. A non-zero retryCount is treated as a retry
 * already under way, and that relaxes the recency rule.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.CM.Common.Serialization;
using static PlasticPipe.PlasticProtocol.Client.StartSsl;
using static PlasticPipe.PlasticProtocol.Client.CapabilityNegotiation;

namespace PlasticPipe.Client
{
    public static class InvokeMethodRetry
    {
        public enum RetryType
        {
            DontRetry,
            Read,
            Write
        }

        /// <summary>
        /// Shared by all callers for the life of the process; it holds the last recorded tick count
        /// per host.
        /// </summary>
        static RecentConnections mRecentConnections = new RecentConnections();

        /// <summary>
        /// Returns true only after sleeping, so a true result means the caller can retry straight
        /// away. Returns false for DontRetry, for unclassified failures and once the attempts run
        /// out.
        /// </summary>
        public static bool HandleRetry(
            RetryType retryType,
            Exception e,
            string methodUrl,
            PlasticServer server,
            DnsResolveNameToIp dnsNameToIp,
            uint retryCount)
        {
            if (retryType == RetryType.DontRetry)
                return false;

            if (!IsKnownRecoverableException(methodUrl, e, retryCount != 0) &&
                !HasToHandleSocketException(methodUrl, e, server, retryCount != 0, dnsNameToIp))
                return false;

            // Indexed by retryCount. For example, retryCount 0 waits 2000 ms, 2 waits 1000 ms and
            // 3 waits 10000 ms.
            int[] retryWait = new int[] { 2000, 5000, 1000, 10000, 1000, 2000, 1000, 1000, 5000, 1000 };

            // Each server is allowed up to 10 retries for a given request.
            if (retryCount >= retryWait.Length)
            {
                mLog.InfoFormat("{0} retried {1} times and still can't connect. Failing. {2}",
                    methodUrl, retryCount, e.Message);
                return false;
            }

            mLog.InfoFormat("{0} waiting {1} ms before retrying the connection",
                methodUrl, retryWait[retryCount]);
            Thread.Sleep(retryWait[retryCount]);
            return true;
        }

        public static void NotifySuccess(string methodUrl, uint retryCount)
        {
            mLog.InfoFormat("{0} success after {1} retries", methodUrl, retryCount);
        }

        public static void AddRecentConnection(string host)
        {
            mRecentConnections.Add(host);
        }

        /// <summary>
        /// Only a KnownRecoverableException qualifies; any other type, including one that hides
        /// such an exception as its inner exception, returns false here.
        /// </summary>
        static bool IsKnownRecoverableException(
            string methodUrl,
            Exception e,
            bool bRetryInProgress)
        {
            KnownRecoverableException recoverableException = e
                as KnownRecoverableException;
            if (recoverableException == null)
                return false;

            mLog.WarnFormat("Recoverable error detected{0}: {1}. Will retry {2}",
                bRetryInProgress ? " while a retry was still in progress" : string.Empty,
                recoverableException.Message,
                methodUrl);

            if (recoverableException.InnerException != null)
            {
                mLog.ErrorFormat("Recoverable error's inner exception: {0}",
                    recoverableException.InnerException.GetType());
                mLog.DebugFormat("Recoverable error's StackTrace: {0}",
                    recoverableException.InnerException.StackTrace);
            }

            return true;
        }

        static bool HasToHandleSocketException(
            string methodUrl,
            Exception e,
            PlasticServer server,
            bool bRetryInProgress,
            DnsResolveNameToIp dnsNameToIp)
        {
            // SSL start-up failures are retried only against cloud servers and never otherwise,
            // whatever the retry state.
            if (e is StartSslException)
            {
                bool shouldRetry = server.IsCloud;

                mLog.DebugFormat(
                    "HasToHandleSocketException. StartSslException caught." +
                    "{0} retry: {1}.",
                    shouldRetry ? "Will" : "Aborting",
                    methodUrl);

                return shouldRetry;
            }

            // An end-of-stream while reading is always retried, with no recency check.
            if (e is PlasticBinaryReader.EofException)
            {
                mLog.DebugFormat(
                    "HasToHandleSocketException. EofException caught." +
                    "Will retry: {0}",
                    methodUrl);

                return true;
            }

            // Only the first inner exception of an AggregateException is examined, and only one
            // level is unwrapped.
            var aggregateException = e as AggregateException;
            if (aggregateException != null)
            {
                mLog.DebugFormat(
                    "HasToHandleSocketException. AggregateException caught. Inner exception is of type {0}. Examining that instead.",
                    aggregateException.InnerException.GetType());

                e = aggregateException.InnerException;
            }

            // An IOException is retried only through its inner SocketException, which replaces it
            // for the checks below.
            if (e is IOException)
            {
                if (!(e.InnerException is SocketException))
                {
                    mLog.DebugFormat(
                        "HasToHandleSocketException. IOException doesn't wrap a SocketException: {0}. Aborting retry",
                        e.Message);
                    return false;
                }

                e = e.InnerException;
            }

            if (e is CannotNegotiateException)
            {
                mLog.DebugFormat(
                    "HasToHandleSocketException. CannotNegotiateException caught." +
                    "Will check retry: {0}",
                    methodUrl);

                // Negotiation failures get the same recency rule as other socket errors that have
                // no specific handling.
                return IsLastConnectionRecent(
                    server.Host,
                    methodUrl,
                    mRecentConnections, bRetryInProgress);
            }

            // Exceptions of other types are retried only when their message contains one of two
            // socket-shutdown phrases, matched case-sensitively.
            if (!(e is SocketException))
            {
                if (e.Message.IndexOf("The socket has been shut down") >= 0 ||
                    e.Message.IndexOf("connection reset by peer") >= 0)
                {
                    mLog.DebugFormat(
                        "HasToHandleSocketException. " +
                        "Exception is not a SocketException but a 'socket " +
                        "shutdown' has been detected. Probably the connection is " +
                        "super slow and we decide to retry. " +
                        "Actual exception is {0}: {1}",
                        e.GetType(),
                        e.Message);
                    return true;
                }

                mLog.DebugFormat(
                    "HasToHandleSocketException. Exception is not a SocketException: {0}. Aborting retry",
                    e.Message);
                return false;
            }

            var socketException = e as SocketException;
            SocketError error = socketException.SocketErrorCode;

            mLog.DebugFormat(
                "HasToHandleSocketException. SocketError: {0}. Exception: {1}",
                error,
                e.Message);

            // "Software caused connection abort" or "An existing connection was forcibly closed by the remote host"
            if (error == SocketError.ConnectionAborted || error == SocketError.ConnectionReset)
                return true;

            // The next connection will contact a new server
            if (dnsNameToIp != null &&
                dnsNameToIp.IpChanged(server.Host))
                return true;

            // Any other socket error, a timed-out connect among them, is retried only during a
            // retry already in progress or for a host with a recent successful connection.
            return IsLastConnectionRecent(
                server.Host,
                methodUrl,
                mRecentConnections,
                bRetryInProgress);
        }

        /// <summary>
        /// The first attempt, with retryCount 0, is retried only when the host appears in
        /// recentConnections within the range; later attempts always pass.
        /// </summary>
        static bool IsLastConnectionRecent(
            string server,
            string methodUrl,
            RecentConnections recentConnections,
            bool bRetryInProgress)
        {
            // retry if this is not the first attempt
            if (bRetryInProgress)
                return true;

            bool isRecent = recentConnections.Contains(server);

            if (!isRecent)
            {
                mLog.DebugFormat(
                    "{0}. Host not found but won't retry because the last successful connection is too old",
                    methodUrl);
            }

            return isRecent;
        }

        static ILog mLog = LogManager.GetLogger("InvokeMethodRetry");

        /// <summary>
        /// Maps a host to the Environment.TickCount value at its last recorded connection; Add
        /// overwrites earlier values.
        /// </summary>
        class RecentConnections
        {
            internal void Add(string server)
            {
                lock (mLock)
                {
                    if (mConnectionsCreationTicks.ContainsKey(server))
                        mConnectionsCreationTicks[server] = Environment.TickCount;
                    else
                        mConnectionsCreationTicks.Add(
                            server,
                            Environment.TickCount);
                }
            }

            /// <summary>
            /// For example, a host added at tick 100000 and checked at 130000 has 30000 ms elapsed
            /// and counts as recent. Checked at 170000, it has 70000 ms elapsed, which is logged
            /// and counts as not recent.
            /// </summary>
            internal bool Contains(string server)
            {
                lock (mLock)
                {
                    long serverCreationTicks;
                    if (mConnectionsCreationTicks.TryGetValue(
                        server,
                        out serverCreationTicks))
                    {
                        long ticksSinceLastConnectionToServer =
                            Environment.TickCount - serverCreationTicks;

                        if (ticksSinceLastConnectionToServer >=
                            RecentConnectionRange)
                        {
                            mLog.InfoFormat(
                                "The connection to server {0} was not used during {1} ms",
                                server,
                                ticksSinceLastConnectionToServer);
                        }

                        return ticksSinceLastConnectionToServer <=
                            RecentConnectionRange;
                    }
                    return false;
                }
            }

            /// <summary>
            /// Window in milliseconds; an elapsed time of exactly 60000 both logs and counts as
            /// recent.
            /// </summary>
            const long RecentConnectionRange = 60000;
            readonly object mLock = new object();
            readonly Dictionary<string, long> mConnectionsCreationTicks =
                new Dictionary<string, long>();
        }
    }
}
