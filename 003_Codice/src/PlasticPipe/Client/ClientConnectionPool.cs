/*
 * Hands out client connections from host pools keyed by server URL, and runs a background thread
 * that purges every host pool about every three seconds. GetConnection finds or creates the
 * HostConnectionPool for the server's OriginalUrl and delegates to it. Shutdown marks the pool as
 * shutting down so new requests throw, stops and joins the collector, then closes the connections
 * in every host pool. When ClientConnectionPoolSetting.IsInTesting is set, no collector is started
 * and Shutdown does not block later requests.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using PlasticPipe.Client;

using Codice.LogWrapper;

namespace PlasticPipe.Client
{
    public static class ClientConnectionPoolSetting
    {
        public static bool IsInTesting { get; set; }
    }

    public static class ClientConnectionPool
    {
        /// <summary>
        /// Keyed by the exact, case-sensitive URL string and read or written only under mSyncLock;
        /// nothing in this class removes an entry.
        /// </summary>
        static Dictionary<string, HostConnectionPool> mPools =
            new Dictionary<string, HostConnectionPool>();

        static readonly object mSyncLock = new object();
        /// <summary>
        /// Guards mbRunCollectorThread and is the monitor the collector waits on, so Shutdown can
        /// wake it with PulseAll.
        /// </summary>
        static readonly object mCollectorLock = new object();
        static int mMaxOpenConnections = 2147483647;
        static int mKeepAliveSeconds = 30;
        static bool mbRunCollectorThread = false;
        /// <summary>
        /// Volatile because GetConnection reads it without a lock from any thread; nothing here
        /// clears it once set.
        /// </summary>
        static volatile bool mbIsShutDown = false;
        static ILog mLog = Codice.LogWrapper.LogManager.GetLogger("ClientConnectionPool");
        static Thread mPoolThread;

        public static void StartConnectionCollector()
        {
            if (ClientConnectionPoolSetting.IsInTesting)
                return;

            if (mbIsShutDown)
            {
                mLog.Debug("StartConnectionCollector: skipping because we're shutting down");
                return;
            }

            mLog.Debug("StartConnectionCollector");

            mbRunCollectorThread = true;

            mPoolThread = new Thread(ConnectionCollector);
            mPoolThread.IsBackground = true;
            mPoolThread.Name = "Plastic SCM Client Connection Pool thread";
            mPoolThread.Start();
        }

        public static void Shutdown()
        {
            mLog.Debug("Shutdown");

            if (!ClientConnectionPoolSetting.IsInTesting)
                mbIsShutDown = true;

            if (mPoolThread != null)
            {
                // The flag is set and pulsed under the lock the collector waits on, so the
                // collector either sees false before waiting or is woken by the pulse, and Join
                // does not sit out a full wait.
                lock (mCollectorLock)
                {
                    mbRunCollectorThread = false;

                    Monitor.PulseAll(mCollectorLock);
                }

                mPoolThread.Join();
            }

            CloseAllConnections();
        }

        public static int MaxOpenConnections
        {
            get { return mMaxOpenConnections; }
        }

        public static int KeepAliveSeconds
        {
            get { return mKeepAliveSeconds; }
        }

        public static IClientConnection GetConnection(
            PlasticServer plasticServer,
            IConnectionCreator connectionCreator,
            int connTimeoutMillisec,
            bool bCheckSslCertificateRevocation)
        {
            // Checked before and after the host pool call, so a request still in progress when
            // Shutdown began throws ObjectDisposedException instead of returning.
            ThrowIfShuttingDown();

            IClientConnection conn = GetHostConnectionPool(
                plasticServer.OriginalUrl).GetConnection(
                plasticServer, connectionCreator, connTimeoutMillisec,
                bCheckSslCertificateRevocation);

            ThrowIfShuttingDown();

            return conn;
        }

        public static void PurgeConnections()
        {
            // Holding mSyncLock stops GetHostConnectionPool from adding to mPools during the
            // foreach, which would make the enumeration throw.
            lock (mSyncLock)
            {
                ICollection<HostConnectionPool> hosts = mPools.Values;

                foreach (HostConnectionPool host in hosts)
                    host.PurgeConnections();
            }
        }

        static void CloseAllConnections()
        {
            mLog.Debug("CloseAllConnections");

            int closedConnectionsInUse = 0;

            lock (mSyncLock)
            {
                ICollection<HostConnectionPool> hosts = mPools.Values;

                foreach (HostConnectionPool host in hosts)
                    closedConnectionsInUse += host.CloseAllConnections();
            }

            if (closedConnectionsInUse > 0)
                mLog.WarnFormat("CloseAllConnections: closed {0} connection(s) in use",
                    closedConnectionsInUse);
        }

        static HostConnectionPool GetHostConnectionPool(string url)
        {
            HostConnectionPool host;

            lock (mSyncLock)
            {
                // Lookup and insert share one lock, so two threads asking for a new URL get the
                // same HostConnectionPool and Add never meets a duplicate key.
                if (!mPools.TryGetValue(url, out host))
                {
                    host = new HostConnectionPool(url);

                    mPools.Add(url, host);
                }
            }

            return host;
        }

        static void ConnectionCollector()
        {
            lock (mCollectorLock)
            {
                LogInit.InitLogForConnectionCollectorThread();

                if (ClientConnectionPoolSetting.IsInTesting)
                    return;

                int lastRun = Environment.TickCount;

                while (mbRunCollectorThread)
                {
                    Monitor.Wait(mCollectorLock, 3000);

                    // A pulse can wake the loop early; if under 3000 ms have passed since the last
                    // purge, it only rechecks the run flag. The int subtraction survives TickCount
                    // wrapping: lastRun 2147483000 and a wrapped TickCount of -2147483000 give
                    // 1296.
                    if (Environment.TickCount - lastRun < 3000)
                        continue;

                    if (ClientConnectionPoolSetting.IsInTesting)
                        return;

                    PurgeConnections();
                    lastRun = Environment.TickCount;
                }
            }
        }

        static void ThrowIfShuttingDown()
        {
            if (!mbIsShutDown)
                return;

            throw new System.ObjectDisposedException(
                "ClientConnectionPool",
                "Cannot open new connections during shutdown");
        }
    }
}
