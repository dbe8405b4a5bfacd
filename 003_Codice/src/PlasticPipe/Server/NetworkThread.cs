/*
 * Runs a single background thread that takes connections from a queue and calls ReceiveAsync on
 * each in turn. It logs calls that throw or take 200 ms or more. Enqueue and Stop reach the thread
 * through a lazily created singleton and wake it by pulsing the queue's monitor.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.LogWrapper;

namespace PlasticPipe.Server
{
    public class NetworkThread
    {
        internal interface IConnectionFromClient
        {
            void ReceiveAsync();
        }

        /// <summary>
        /// Sets the exit flag under the queue lock and pulses, so a waiting thread wakes and
        /// returns; clearing mInstance means the next Enqueue creates a new thread. If no instance
        /// exists yet, Get creates one just for this call.
        /// </summary>
        public static void Stop()
        {
            lock (Get().mConns)
            {
                Get().mbExit = true;
                Monitor.Pulse(Get().mConns);
                mInstance = null;
            }
        }

        internal static void Enqueue(IConnectionFromClient conn)
        {
            lock (Get().mConns)
            {
                Get().mConns.Enqueue(conn);
                Monitor.Pulse(Get().mConns);
            }
        }

        /// <summary>
        /// Waits once when the queue is empty, and checks the exit flag after waking before
        /// anything is dequeued.
        /// </summary>
        void Run()
        {
            LogInit.InitLogForNetworkThread();

            while (!mbExit)
            {
                IConnectionFromClient conn;

                lock (mConns)
                {
                    if (mConns.Count == 0)
                    {
                        Monitor.Wait(mConns);
                    }

                    if (mbExit)
                        return;

                    conn = mConns.Dequeue();
                }

                if (mbExit)
                    return;

                // TickCount is in milliseconds, and the difference is measured around each single
                // call.
                int t1 = Environment.TickCount;
                try
                {
                    conn.ReceiveAsync();

                    int deltaMs = Environment.TickCount - t1;
                    if (deltaMs < 200)
                        continue;

                    mLog.InfoFormat("NetworkThread.Run: ReceiveAsync too slow - {0}ms.", deltaMs);
                }
                catch (Exception e)
                {
                    mLog.InfoFormat(
                        "NetworkThread.Run: ReceiveAsync failed after {0}ms. {1} {2}",
                        Environment.TickCount - t1, e.GetType(), e.Message);
                    mLog.Debug(e.StackTrace);
                    continue;
                }
            }

            mInstance = null;
        }

        /// <summary>
        /// Double-checked creation under mLock, so concurrent first callers share one instance and
        /// one thread.
        /// </summary>
        static NetworkThread Get()
        {
            if (mInstance == null)
            {
                lock (mLock)
                {
                    if (mInstance == null)
                        mInstance = new NetworkThread();
                }
            }
            return mInstance;
        }

        NetworkThread()
        {
            // A background thread, so it does not keep the process alive.
            Thread t = new System.Threading.Thread(Run);
            t.IsBackground = true;
            t.Start();
        }

        Queue<IConnectionFromClient> mConns = new Queue<IConnectionFromClient>();
        bool mbExit = false;

        static readonly ILog mLog = LogManager.GetLogger("Channel");
        static NetworkThread mInstance = null;
        static object mLock = new object();
    }
}
