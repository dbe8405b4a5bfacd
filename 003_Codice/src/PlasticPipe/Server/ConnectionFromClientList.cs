/*
 * Tracks every open client connection in one static list guarded by one lock, and optionally runs
 * a background collector that closes connections stuck or idle too long. Connections add and
 * remove themselves, while readers and bulk closers work on copies taken under the lock so that
 * FinishConn runs without the lock held. The collector wakes every few milliseconds as configured,
 * snapshots the list and applies timeout rules in a fixed order. TimeInBeginReceive is a
 * per-connection stopwatch that a connection can use to report how long it has been waiting for
 * data, as GetMsecWaitingInBeginReceive requires.
 */
using System;
using System.Threading;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace PlasticPipe.Server
{
    public static class ConnectionFromClientList
    {
        /// <summary>
        /// What a connection must expose so the collector can judge and close it; FinishConn is the
        /// only action, and the rest are read-only probes.
        /// </summary>
        public interface IConnection
        {
            void FinishConn();
            int GetMsecWaitingInBeginReceive();
            long GetId();
            string GetUnderlyingProtocol();
            Status GetCurrentStatus();

            DateTime GetUtcDateCreated();
            DateTime GetUtcDateEnteredCurrentStatus();

            string GetClientAddress();
            string GetLocalEndPoint();
            long GetRequestAttendedCount();
        }

        /// <summary>
        /// Connection phases the collector distinguishes: only SslAuth and Waiting have specific
        /// timeouts, and Active connections are judged solely by their time waiting in
        /// begin-receive.
        /// </summary>
        public enum Status
        {
            Waiting,
            SslAuth,
            Active
        }

        /// <summary>
        /// Creates and starts a new collector with the given limits; the old mCollector reference,
        /// if any, is replaced rather than stopped here.
        /// </summary>
        public static void StartCollector(
            int connWaitingInBeginReceiveTimeoutMillis,
            int connProcessingSslAuthTimeoutMillis,
            int connUnusedTimeoutMillis,
            TimeSpan connAbandonedTimeoutTimeSpan,
            int connCollectorFrequencyMillis)
        {
            mCollector = new Collector(
                connWaitingInBeginReceiveTimeoutMillis,
                connProcessingSslAuthTimeoutMillis,
                connUnusedTimeoutMillis,
                connAbandonedTimeoutTimeSpan,
                connCollectorFrequencyMillis);

            mCollector.Run();
        }

        public static void StopCollector()
        {
            if (mCollector != null)
                mCollector.Stop();
        }

        public static int GetCount()
        {
            lock (mLock)
            {
                return mList.Count;
            }
        }

        public static void Add(IConnection conn)
        {
            lock (mLock)
            {
                mList.Add(conn);
            }
        }

        /// <summary>
        /// Swaps in a fresh list under the lock, then finishes the detached connections outside it,
        /// so the lock is not held while they close.
        /// </summary>
        public static void ResetForTesting()
        {
            List<IConnection> oldList;
            lock (mLock)
            {
                oldList = mList;
                mList = new List<IConnection>();
            }

            foreach (IConnection conn in oldList)
                conn.FinishConn();
        }

        /// <summary>
        /// Works on a copy, so connections that remove themselves while finishing do not change the
        /// list being iterated.
        /// </summary>
        public static void CloseAll()
        {
            List<IConnection> copyList;
            lock (mLock)
            {
                copyList = new List<IConnection>(mList);
            }

            foreach (IConnection conn in copyList)
                conn.FinishConn();
        }

        /// <summary>
        /// Returns a snapshot; later adds or removals do not affect the returned list.
        /// </summary>
        public static List<IConnection> GetConnections()
        {
            lock (mLock)
            {
                return new List<IConnection>(mList);
            }
        }

        internal static void Remove(IConnection conn)
        {
            lock (mLock)
            {
                mList.Remove(conn);
            }
        }

        /// <summary>
        /// Owns a background thread that periodically applies the timeout rules to a snapshot of
        /// all connections.
        /// </summary>
        internal class Collector
        {
            internal Collector(
                int connWaitingInBeginReceiveTimeoutMillis,
                int connProcessingSslAuthTimeoutMillis,
                int connUnusedTimeoutMillis,
                TimeSpan connAbandonedTimeoutTimeSpan,
                int connCollectorFrequencyMillis)
            {
                mConnWaitingInBeginReceiveTimeoutMillis = connWaitingInBeginReceiveTimeoutMillis;
                mConnProcessingSslAuthTimeoutMillis = connProcessingSslAuthTimeoutMillis;
                mConnUnusedTimeoutMillis = connUnusedTimeoutMillis;
                mConnAbandonedTimeoutTimeSpan = connAbandonedTimeoutTimeSpan;
                mConnCollectorFrequencyMillis = connCollectorFrequencyMillis;
            }

            internal void Run()
            {
                mThread = new Thread(ThreadProc);
                mThread.IsBackground = true;
                mThread.Name = "ConnectionCollector";
                mThread.Start();
            }

            /// <summary>
            /// Sets the finish flag and pulses under the same lock the thread waits on, then joins,
            /// so the thread has exited before Stop returns and the elapsed milliseconds are
            /// logged.
            /// </summary>
            internal void Stop()
            {
                if (mThread == null)
                    return;

                int tickCount = Environment.TickCount;

                lock (mConnCollectorLock)
                {
                    mbFinish = true;
                    Monitor.Pulse(mConnCollectorLock);
                }

                mThread.Join();
                mThread = null;
                mLog.DebugFormat("Connection collector finished in {0} ms",
                    Environment.TickCount - tickCount);
            }

            void ThreadProc()
            {
                while (true)
                {
                    try
                    {
                        lock (mConnCollectorLock)
                        {
                            // Checking the flag before waiting covers a Stop that happened while
                            // the thread was scanning, when the pulse would otherwise find no
                            // waiter.
                            if (mbFinish)
                                return;

                            // Wait returns true only when Stop pulses, which ends the thread;
                            // false means the interval elapsed and a scan is due.
                            if (Monitor.Wait(mConnCollectorLock, mConnCollectorFrequencyMillis))
                            {
                                mLog.Info("Thread finishing");
                                return;
                            }
                        }

                        // The snapshot is taken after the collector lock is released, so slow
                        // FinishConn calls never block Stop from acquiring it.
                        List<IConnection> connectionList = GetConnections();

                        if (connectionList.Count == 0)
                        {
                            continue;
                        }

                        mLog.InfoFormat(
                            "{0} connections in the list (ThreadPool - threads:{1} queue:{2}).",
                            connectionList.Count, ThreadPool.ThreadCount, ThreadPool.PendingWorkItemCount);

                        foreach (IConnection conn in connectionList)
                        {
                            CollectConnectionIfNeeded(
                                conn,
                                mConnWaitingInBeginReceiveTimeoutMillis,
                                mConnProcessingSslAuthTimeoutMillis,
                                mConnUnusedTimeoutMillis,
                                mConnAbandonedTimeoutTimeSpan);
                        }
                    }
                    catch (Exception ex)
                    {
                        mLog.ErrorFormat("Error happened in connection collector thread: {0}",
                            ex.Message);
                    }
                }
            }

            /// <summary>
            /// Applies at most one closing rule per connection, checked in order: begin-receive
            /// wait over its limit, SSL authentication over its limit, Waiting with zero attended
            /// requests over the unused limit, then Waiting for at least the abandoned span. For
            /// example, with an unused limit of 30000 ms, a Waiting connection idle for 45000 ms
            /// that served no request is closed by the third rule, while one that served a request
            /// is compared against the abandoned span instead.
            /// </summary>
            static void CollectConnectionIfNeeded(
                IConnection conn,
                int connWaitingInBeginReceiveTimeoutMillis,
                int connProcessingSslAuthTimeoutMillis,
                int connUnusedTimeoutMillis,
                TimeSpan connAbandonedTimeoutTimeSpan)
            {
                if (conn.GetMsecWaitingInBeginReceive()
                    > connWaitingInBeginReceiveTimeoutMillis)
                {
                    mLog.InfoFormat(
                        "Connection [{0}] has been waiting for more than {1} ms doing nothing... closing",
                        conn.GetId(), connWaitingInBeginReceiveTimeoutMillis);
                    conn.FinishConn();
                    return;
                }

                // An SslAuth connection that is still within its limit returns at the Waiting
                // check below, so it is never tested against the idle rules.
                if (conn.GetCurrentStatus() == Status.SslAuth)
                {
                    if ((DateTime.UtcNow - conn.GetUtcDateEnteredCurrentStatus()).TotalMilliseconds >
                        connProcessingSslAuthTimeoutMillis)
                    {
                        mLog.InfoFormat(
                            "Connection [{0}] has been waiting for more than {1} ms in SSL Auth. Closing",
                            conn.GetId(), connProcessingSslAuthTimeoutMillis);
                        conn.FinishConn();
                        return;
                    }
                }

                if (conn.GetCurrentStatus() != Status.Waiting)
                    return;

                TimeSpan elapsedWaitingStatus = DateTime.UtcNow - conn.GetUtcDateEnteredCurrentStatus();
                if (conn.GetRequestAttendedCount() == 0
                    && elapsedWaitingStatus.TotalMilliseconds > connUnusedTimeoutMillis)
                {
                    mLog.InfoFormat(
                        "Connection [{0}] has been waiting for more than {1} ms and didn't process a single request. Closing.",
                        conn.GetId(), connUnusedTimeoutMillis);
                    conn.FinishConn();
                    return;
                }

                // Reaching or exceeding the abandoned span closes the connection whatever its
                // request count.
                if (elapsedWaitingStatus < connAbandonedTimeoutTimeSpan)
                    return;

                mLog.InfoFormat(
                    "Connection [{0}] has been waiting for more than {1}. Closing.",
                    conn.GetId(), connAbandonedTimeoutTimeSpan);
                conn.FinishConn();
            }

            readonly object mConnCollectorLock = new object();
            Thread mThread;

            readonly int mConnWaitingInBeginReceiveTimeoutMillis;
            readonly int mConnProcessingSslAuthTimeoutMillis;
            readonly int mConnUnusedTimeoutMillis;

            readonly TimeSpan mConnAbandonedTimeoutTimeSpan;
            readonly int mConnCollectorFrequencyMillis;

            bool mbFinish = false;

            static readonly ILog mLog = LogManager.GetLogger("ConnectionFromClientList.Collector");
        }

        /// <summary>
        /// Stopwatch for one connection: Enter marks the start of a receive wait, Leave ends it,
        /// and EnterMethod and LeaveMethod bracket method processing; every member takes the same
        /// lock, so the collector thread can read it safely.
        /// </summary>
        internal class TimeInBeginReceive
        {
            internal void Enter()
            {
                lock (mTimeInBeginReceiveLock)
                {
                    mbInside = true;
                    mStartTime = Environment.TickCount;
                }
            }

            internal void Leave()
            {
                lock (mTimeInBeginReceiveLock)
                {
                    mbInside = false;
                }
            }

            internal void EnterMethod()
            {
                lock(mTimeInBeginReceiveLock)
                {
                    mbProcessingMethod = true;
                }
            }

            /// <summary>
            /// Restarting the clock here means time spent processing a method never counts as idle
            /// waiting.
            /// </summary>
            internal void LeaveMethod()
            {
                lock (mTimeInBeginReceiveLock)
                {
                    mbProcessingMethod = false;
                    mStartTime = Environment.TickCount;
                }
            }

            /// <summary>
            /// Returns 0 outside a receive wait or while a method runs; otherwise it returns the
            /// ticks since Enter or the last LeaveMethod, e.g. Enter at tick 1000 and a call at
            /// tick 6000 give 5000.
            /// </summary>
            internal int GetMsecs()
            {
                lock (mTimeInBeginReceiveLock)
                {
                    if (!mbInside)
                        return 0;

                    // Ignore connections reading/writing large payloads
                    // both upload/download might take long (they're valuable anyway)
                    if (mbProcessingMethod)
                        return 0;

                    return Environment.TickCount - mStartTime;
                }
            }

            readonly object mTimeInBeginReceiveLock = new object();

            bool mbInside;
            bool mbProcessingMethod;
            int mStartTime;
        }

        static Collector mCollector;

        /// <summary>
        /// Not readonly because ResetForTesting replaces it; every access goes through mLock.
        /// </summary>
        static List<IConnection> mList = new List<IConnection>();

        static readonly object mLock = new object();
    }
}
