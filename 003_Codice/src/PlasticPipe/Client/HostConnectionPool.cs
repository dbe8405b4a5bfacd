using System;
using System.Collections.Generic;
using System.Threading;

using Codice.LogWrapper;
using Codice.Utils;

namespace PlasticPipe.Client
{
    /// <summary>
    /// This is the main class in the connection pool: it stores a set of clients
    /// Waiting to be reused after being released by their clients.
    /// Important: if not reused and not released the connection must be canceled
    /// calling to CancelConnection method.
    /// Standard connections get a timeout set. If they are not used during the
    /// timeout period, they will be disposed when the connections are purged.
    /// 
    /// Users of the ConnectionPool do not call the methods of this class.
    /// That's why ClientConnectionPool has its own set of methods, assuming the 
    /// URL.
    /// </summary>
    public class HostConnectionPool
    {
        /// <summary>
        /// There is one pool per server URL; mUrl is used only in log messages.
        /// </summary>
        public HostConnectionPool(string url)
        {
            mUrl = url;
        }

        public static void CloseConnectionsAfterRequestsForTesting()
        {
            SetCloseConnectionAfterRequestFrequencyForTesting(1);
        }

        /// <summary>
        /// Stops reuse process-wide, because the setting is static and applies to every pool. Every
        /// frequency-th release then closes its connection. The frequency must not be 0, or
        /// ReleaseConnection divides by zero.
        /// </summary>
        public static void SetCloseConnectionAfterRequestFrequencyForTesting(
            int frequency)
        {
            mbReuseConnections = false;
            mCloseConnectionAfterReleaseFrequency = frequency;

            mLog.DebugFormat("Close connection after {0} requests.", frequency);
        }

        internal int CloseAllConnections()
        {
            List<IClientConnection> closingConnections;

            lock (mSyncLock)
            {
                // The pool is snapshotted and emptied under the lock, then closed outside it. The
                // active count is reset to 0 even for connections still checked out.
                closingConnections = new List<IClientConnection>(
                    mStandardConnectionPool);

                mStandardConnectionPool.Clear();

                mActiveConnections = 0;

                Monitor.PulseAll(mSyncLock);
            }

            // close the connections outside of the lock section, since some sockets can be in
            // TimeWait status, thus disposing can be a time-consuming operation
            // this way, allow other threads to Get, Release or Cancel connections as part of their job
            foreach (IClientConnection connection in closingConnections)
                CloseConnection(connection);

            return closingConnections.Count;
        }

        internal IClientConnection GetConnection(
            PlasticServer plasticServer,
            IConnectionCreator connectionCreator,
            int connTimeoutMillisec,
            bool bCheckSslCertificateRevocation)
        {
            IClientConnection retVal = null;

            lock (mSyncLock)
            {
                // Idle connections are taken from the end, which is the most recently released
                // one. Dead connections are cancelled, which lowers the active count, and the loop
                // tries again.
                while (true)  // 'while' for spurious wakeups
                {
                    if (mStandardConnectionPool.Count > 0)
                    {
                        retVal = mStandardConnectionPool[mStandardConnectionPool.Count - 1];
                        mStandardConnectionPool.RemoveAt(mStandardConnectionPool.Count - 1);

                        if (retVal.IsAlive())
                        {
                            return retVal;
                        }

                        DoCancelConnection(retVal);
                        continue;
                    }

                    // A new connection is created only below MaxOpenConnections; otherwise the
                    // caller waits for a Release, Cancel or Close to pulse the lock.
                    if (mActiveConnections < ClientConnectionPool.MaxOpenConnections)
                        break;

                    mLog.DebugFormat("waiting for a connection to be freed <<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<");

                    Monitor.Wait(mSyncLock);
                }
            }

            // Connection create can block, do it out of mSyncLock
            retVal = connectionCreator.CreateConnection(
                plasticServer,
                this,
                connTimeoutMillisec,
                bCheckSslCertificateRevocation);

            // The count is raised only after creation succeeds, so a failing creator leaves the
            // count unchanged. Several threads can pass the limit check before any of them
            // increments, so the limit can be briefly exceeded.
            lock (mSyncLock)
            {
                mActiveConnections++;
            }

            return retVal;
        }

        /// <summary>
        /// Every connection from GetConnection must end in exactly one ReleaseConnection or
        /// CancelConnection, or the active count stays raised and callers can block forever.
        /// </summary>
        internal void ReleaseConnection(IClientConnection conn)
        {
            // don't use intlocked because we don't care about precision
            mReleasedConnectionsForTesting++;

            if (!mbReuseConnections &&
                mReleasedConnectionsForTesting % mCloseConnectionAfterReleaseFrequency == 0)
            {
                CancelConnection(conn);
                return;
            }

            lock (mSyncLock)
            {
                // The control time stamps the release, so the keep-alive expiry counts from the
                // last use.
                conn.SetControlTime(DateTime.Now);
                mStandardConnectionPool.Add(conn);

                Monitor.PulseAll(mSyncLock);
            }
        }

        internal void CancelConnection(IClientConnection conn)
        {
            lock (mSyncLock)
            {
                DoCancelConnection(conn);
            }
        }

        /// <summary>
        /// Closes idle connections whose keep-alive period has passed; in testing it closes every
        /// idle connection.
        /// </summary>
        internal void PurgeConnections()
        {
            lock (mSyncLock)
            {
                for (int i = 0; i < mStandardConnectionPool.Count; i++)
                {
                    IClientConnection conn = mStandardConnectionPool[i];

                    if (!ClientConnectionPoolSetting.IsInTesting &&
                        IsStandardConnectionAlive(conn))
                        continue;

                    DoCancelConnection(conn);
	                // Removing item i shifts the later items down, so i is stepped back to avoid
	                // skipping one.
	                mStandardConnectionPool.RemoveAt(i);
	                i--;
                }
            }
        }

        /// <summary>
        /// The caller must hold mSyncLock: PulseAll throws otherwise. The connection must already
        /// be out of the pool.
        /// </summary>
        void DoCancelConnection(IClientConnection conn)
        {
            mActiveConnections--;
            Monitor.PulseAll(mSyncLock);

            CloseConnection(conn);

            mLog.DebugFormat("Purging connection to {0}", mUrl);
        }

        void CloseConnection(IClientConnection conn)
        {
            try
            {
                conn.Close();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error trying to close connection to {0}. {1}",
                    mUrl, ex.Message);
            }
        }

        bool IsStandardConnectionAlive(IClientConnection conn)
        {
            return IsConnectionAlive(conn, ClientConnectionPool.KeepAliveSeconds);
        }

        bool IsConnectionAlive(IClientConnection conn, int keepAliveSeconds)
        {
            // For example, with KeepAliveSeconds = 60, a connection released 61 seconds ago is
            // purged.
            return ((DateTime.Now - conn.GetControlTime()).TotalSeconds <= keepAliveSeconds);
        }

        /// <summary>
        /// These are static and shared by all pools. The increment on the volatile counter is not
        /// atomic.
        /// </summary>
        private static volatile int mReleasedConnectionsForTesting = 0;
        private static volatile bool mbReuseConnections = true;
        private static volatile int mCloseConnectionAfterReleaseFrequency = 0;

        private readonly object mSyncLock = new object();
        private List<IClientConnection> mStandardConnectionPool =
            new List<IClientConnection>();
        private int mActiveConnections = 0;
        private string mUrl;

        static readonly ILog mLog = LogManager.GetLogger("Channel");
    }
}
