/*
 * Runs client requests on a pool of dedicated background threads, shared through one static
 * instance. EnqueueWork queues an item and then either pulses an idle thread or asks
 * GetThreadsToCreate how many threads to start. Each WorkerThread loops on GetWork, runs the
 * item's delegate, and records itself in ThreadsAttendingMethod while the delegate runs. The queue
 * object serves as both the lock and the monitor that idle threads wait on, and it is held around
 * changes to the queue, the thread list and the stop flag. Idle threads wake every 60 seconds and
 * leave if the pool is above its minimum; Free stops the pool, drops queued work, and joins or
 * interrupts its threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Codice.LogWrapper;

namespace PlasticPipe.Server
{
    public class WorkerThreadPool
    {
        /// <summary>
        /// Milliseconds an idle worker waits for a pulse before asking ReleaseThread whether it may
        /// leave.
        /// </summary>
        const int ThreadWaitTime = 60000;

        /// <summary>
        /// Number of threads currently inside GetWork. It is changed with Interlocked and read
        /// under the queue lock to decide whether a pulse is enough.
        /// </summary>
        int mFreeThreads;
        static WorkerThreadPool mSharedPool;

        /// <summary>
        /// Creates the shared pool lazily under mGlobalLock. After Free clears the field, the next
        /// Get builds a new pool.
        /// </summary>
        public static WorkerThreadPool Get()
        {
            lock (mGlobalLock)
            {
                if (mSharedPool == null)
                {
                    mSharedPool = new WorkerThreadPool();
                }
            }
            return mSharedPool;
        }

        public static void Stop()
        {
            lock (mGlobalLock)
            {
                if (mSharedPool == null)
                    return;

                mSharedPool.Free();
            }
        }

        public string GetStatus()
        {
            lock (mEnqueuedWorkItems)
            {
                return string.Format(
                    "{0} requests enqueued. {1} worker threads ({2} free)",
                    mEnqueuedWorkItems.Count,
                    mThreadsCreated.Count,
                    mFreeThreads);
            }
        }

        public void GetStatus(out int enqueuedWorkItemsCount, out int runningThreadsCount, out int freeThreads)
        {
            lock (mEnqueuedWorkItems)
            {
                enqueuedWorkItemsCount = mEnqueuedWorkItems.Count;
                runningThreadsCount = mThreadsCreated.Count;
                freeThreads = mFreeThreads;
            }
        }

        /// <summary>
        /// Holds mGlobalLock so it runs one at a time with Get and Stop. Under the queue lock it
        /// marks the pool stopped, drops pending items, copies the thread list and wakes every
        /// waiter.
        /// </summary>
        internal void Free()
        {
            lock (mGlobalLock)
            {
                List<Thread> runningThreads;
                lock (mEnqueuedWorkItems)
                {
                    mbStopped = true;
                    mEnqueuedWorkItems.Clear();
                    runningThreads = new List<Thread>(mThreadsCreated);
                    // Every thread waiting in GetWork wakes, sees mbStopped and gets null, which
                    // ends its Run loop.
                    Monitor.PulseAll(mEnqueuedWorkItems);
                    mThreadsCreated.Clear();
                }

                mLog.DebugFormat(
                    "WorkerThreadPool finishing. Finishing {0} threads",
                    runningThreads.Count);

                // Each thread gets 100 ms to exit, and a thread still running after that is
                // interrupted.
                foreach (Thread th in runningThreads)
                {
                    if (th.Join(100))
                        continue;

                    th.Interrupt();
                }

                mLog.DebugFormat(
                    "WorkerThreadPool. {0} threads finished",
                    runningThreads.Count);

                // Only the shared instance clears the static field, so a later Get creates a new
                // pool.
                if (this == mSharedPool)
                    mSharedPool = null;
            }
        }

        /// <summary>
        /// Throws once the pool is stopped. For example, with 2 free threads and the queue at 2
        /// after adding, one idle thread is pulsed; with the queue at 3, StartPoolThread is asked
        /// for more threads.
        /// </summary>
        internal void EnqueueWork(
            IConnectionFromClient conn,
            ThreadStart threadStart)
        {
            lock (mEnqueuedWorkItems)
            {
                if (mbStopped)
                    throw new Exception("Server channel stopped");

                WorkItem workItem = new WorkItem();
                workItem.Method = threadStart;
                workItem.Conn = conn;

                mEnqueuedWorkItems.Enqueue(workItem);

                mLog.DebugFormat(
                    "Enqueued new work. Enqueued: {0} Worker threads: {1} ({2} free). conn {3,4}",
                    mEnqueuedWorkItems.Count, mThreadsCreated.Count, mFreeThreads, conn.GetConnId());

                if (mEnqueuedWorkItems.Count <= mFreeThreads)
                {
                    mLog.DebugFormat(
                        "There are {0} free threads - not starting a new one. Enqueued: {1}. conn {2,4}",
                        mFreeThreads, mEnqueuedWorkItems.Count, conn.GetConnId());

                    // Pulse wakes a single waiter in GetWork, which dequeues under this same lock
                    // once EnqueueWork releases it.
                    Monitor.Pulse(mEnqueuedWorkItems); // wakes up thread
                    return;
                }

                // If no thread could be started, the item stays queued until a busy thread returns
                // to GetWork or an idle one wakes.
                if (StartPoolThread())
                    return;

                mLog.DebugFormat(
                    "Max threads have been reached. No new thread is created. " +
                    "Waiting for a free thread. conn {0,4}", conn.GetConnId());
            }
        }

        public int GetMaxThreads()
        {
            return MaxThreads;
        }

        public void SetMaxThreads(int val)
        {
            MaxThreads = val;
            mLog.InfoFormat("ThreadPool MaxThreads = {0}", val);
        }

        public void SetMinThreads(int val)
        {
            MinThreads = val;
            mLog.InfoFormat("ThreadPool MinThreads = {0}", val);
        }

        /// <summary>
        /// Divides the threads busy longer than sec by the larger of the threads created and
        /// MaxThreads. For example, 3 busy threads with 4 created and MaxThreads 16 gives 3 / 16 =
        /// 0.1875.
        /// </summary>
        public double GetPerUnitOfThreadsBusyMoreThanTheseSeconds(int sec)
        {
            int busyThreads = mThreadsAttendingMethod.NumOfThreadsBusyMoreThanTheseSeconds(sec);
            int totalThreads = Math.Max(mThreadsCreated.Count, MaxThreads);
            return (double)busyThreads / (double)totalThreads;
        }

        public int NumOfThreadsBusyMoreThanTheseSeconds(int sec)
        {
            return mThreadsAttendingMethod.NumOfThreadsBusyMoreThanTheseSeconds(sec);
        }

        public List<int> AllThreadIdsBusyMoreThanTheseSeconds(int sec)
        {
            return mThreadsAttendingMethod.IdOfThreadsBusyMoreThanTheseSeconds(sec);
        }

        internal bool IsConnectionRunningMethod(IConnectionFromClient conn)
        {
            return mThreadsAttendingMethod.FindByConn(conn) != null;
        }

        /// <summary>
        /// Counts the caller as free while it looks for or waits for work. It returns an item, or
        /// null when the pool is stopped or the idle thread is allowed to leave. A thread that
        /// times out but must stay loops and waits again.
        /// </summary>
        WorkItem GetWork()
        {
            Interlocked.Increment(ref mFreeThreads);

            try
            {
                lock (mEnqueuedWorkItems)
                {
                    while (true)
                    {
                        WorkItem result = null;
                        if (mEnqueuedWorkItems.Count > 0)
                            result = DequeueWork();

                        if (result != null)
                            return result;

                        // Wait releases the queue lock while blocked; true means the thread was
                        // pulsed, and false means the 60-second timeout elapsed.
                        if (Monitor.Wait(mEnqueuedWorkItems, ThreadWaitTime))
                        {
                            if (mbStopped)
                            {
                                mLog.DebugFormat("Thread pool stopped. Thread leaving");
                                return null;
                            }

                            // A pulse whose item was already taken or discarded as dead sends the
                            // thread back to waiting.
                            continue;
                        }

                        // Only after a timeout may the thread leave, and only if ReleaseThread
                        // agrees.
                        if (ReleaseThread(Thread.CurrentThread))
                            return null;
                    }
                }
            }
            finally
            {
                // Decrementing in finally keeps the free count correct even when an interrupt or
                // exception ends the wait.
                Interlocked.Decrement(ref mFreeThreads);
            }
        }

        /// <summary>
        /// Called from EnqueueWork with the queue lock held. It starts as many threads as
        /// GetThreadsToCreate returns and stops at the first failed start. It returns true if at
        /// least one thread started.
        /// </summary>
        bool StartPoolThread()
        {
            int threadsToCreate = GetThreadsToCreate(
                mThreadsCreated.Count, MaxThreads, mThreadsAttendingMethod, mEnqueuedWorkItems);

            if (threadsToCreate == 0)
                return false;

            for (int i = 0; i < threadsToCreate; i ++ )
            {
                WorkerThread thread = new WorkerThread(this, mThreadsAttendingMethod);
                Thread newThread = new Thread(thread.Run);

                try
                {
                    newThread.IsBackground = true;
                    mLog.DebugFormat(
                        "Creating a new thread. Count: {0}. ThId: {1}",
                        mThreadsCreated.Count, newThread.ManagedThreadId);

                    newThread.Start();
                    // A thread is listed only after Start succeeds, so a failed start never counts
                    // toward the total.
                    mThreadsCreated.Add(newThread);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Failing to create a new thread. Count: {0}. ThId: {1}. Error:{2}",
                        mThreadsCreated.Count, newThread.ManagedThreadId, ex.Message);
                    return i > 0;
                }
            }

            return true;
        }

        /// <summary>
        /// Adds one thread while the count is under maxThreadsAllowed. Beyond that, growth is
        /// capped at ten times the maximum, and the number added depends on how long and how full
        /// the queue is.
        /// </summary>
        static int GetThreadsToCreate(
            int runningThreadsCount,
            int maxThreadsAllowed,
            ThreadsAttendingMethod activeThreads,
            Queue<WorkItem> enqueuedRequests)
        {
            if (runningThreadsCount < maxThreadsAllowed)
                return 1;

            int maxThreadsAllowed_x10 = maxThreadsAllowed * 10;

            // With maxThreadsAllowed 16, no thread is added once 160 exist.
            if ((maxThreadsAllowed > 0)
                && (runningThreadsCount >= maxThreadsAllowed_x10))
            {
                mLog.WarnFormat(
                    "Max number of threads created reached! " +
                    "We only allow 10 times the MaxThreads. " +
                    "Current: {0}. Max: {1}." +
                    "Will not create more threads",
                    runningThreadsCount, maxThreadsAllowed);
                return 0;
            }

            // threadsRemaining is the room left under the tenfold cap, and it limits every branch
            // below.
            int threadsRemaining = maxThreadsAllowed_x10 - runningThreadsCount;

            int queueSize = enqueuedRequests.Count;

            // When the queue holds at least five items per running thread, the thread count is
            // doubled within the cap. For example, 20 running with max 16 and a queue of 100 gives
            // min(20, 140) = 20.
            if (queueSize >= runningThreadsCount * 5)
            {
                int threadsToBeCreated = Math.Min(runningThreadsCount, threadsRemaining);

                mLog.WarnFormat(
                    "The amount of requests is much bigger than the amount" +
                    " of running threads ({0} / {1}). " +
                    "Spawning {2} new. Something must be going wrong.",
                    queueSize, runningThreadsCount, threadsToBeCreated);
                return threadsToBeCreated;
            }

            // The queue is not empty here, because EnqueueWork enqueues before calling.
            WorkItem nextRequest = enqueuedRequests.Peek();

            TimeSpan elapsed = DateTime.UtcNow - nextRequest.EnqueueTime;

            // Age of the oldest item, measured in UTC like EnqueueTime.
            if (elapsed.TotalSeconds > 5)
            {
                // After a wait of more than 5 s, one thread is added for a single item, otherwise
                // half the queue within the max and the cap. For example, a queue of 30 with max
                // 16 and 140 remaining gives min(15, 16, 140) = 15.
                int threadsToBeCreated = queueSize == 1 ? 1 : Math.Min(Math.Min(queueSize / 2, maxThreadsAllowed), threadsRemaining);

                mLog.WarnFormat(
                    "The requests are waiting for too long: {0}ms " +
                    "(Queue size {1} - Running threads {2}). " +
                    "Spawning {3} new. Something must be going wrong.",
                    elapsed.TotalMilliseconds, 
                    queueSize, runningThreadsCount, threadsToBeCreated);
                return threadsToBeCreated;
            }

            // This is the share of threads that have been running a delegate for more than 5 s. At
            // 0.75 or more, up to one thread is added per queued item, within the max and the cap.
            double percent = (double)activeThreads.NumOfThreadsBusyMoreThanTheseSeconds(5) / (double)runningThreadsCount;
            if (percent >= 0.75)
            {
                int threadsToBeCreated = Math.Min(Math.Min(queueSize, maxThreadsAllowed), threadsRemaining);

                // This is possible when many read requests (chunk and bytes) are at the same time from the client and big file sizes
                // The expected behaviour is that there must be at least a thread per read request
                mLog.WarnFormat(
                    "{0:P} threads are busy attending methods. Spawning {1} new. Something must be going wrong.",
                    percent, threadsToBeCreated);
                return threadsToBeCreated;
            }

            // If the oldest item has waited under 1 s nothing is created; between 1 and 5 s one
            // thread is added.
            if (elapsed.TotalSeconds < 1)
                return 0;

            mLog.WarnFormat(
                "The requests are starting to wait too much ({0}ms)." +
                "Spawning 1 new. Something must be going wrong.",
                elapsed.TotalMilliseconds);

            return 1;
        }

        /// <summary>
        /// Skips items whose connection is no longer alive, finishing them through the
        /// connection-list interface, until it finds a live item or the queue is empty. It returns
        /// null when every remaining item was dead.
        /// </summary>
        WorkItem DequeueWork()
        {
            WorkItem workItem = null;

            do
            {
                workItem = mEnqueuedWorkItems.Dequeue();

                if (!workItem.Conn.IsAlive())
                {
                    mChannelLog.DebugFormat(
                       "Request dequed in {0} but conn was closed, cancelling. Queued {1}. conn {2,4}",
                       DateTime.UtcNow - workItem.EnqueueTime, mEnqueuedWorkItems.Count,
                       workItem.Conn.GetConnId());

                    (workItem.Conn as ConnectionFromClientList.IConnection).FinishConn();
                    workItem = null;
                }
            } while (workItem == null && mEnqueuedWorkItems.Count > 0);

            if (workItem == null && mEnqueuedWorkItems.Count == 0)
            {
                mLog.Debug("Request queue is empty");
                return null;
            }

            mLog.DebugFormat(
                "Request dequeued. It was waiting for {0}. Queued requests: {1}. ThId: {2}. conn {3,4}",
                DateTime.UtcNow - workItem.EnqueueTime, mEnqueuedWorkItems.Count,
                Thread.CurrentThread.ManagedThreadId, workItem.Conn.GetConnId());

            return workItem;
        }

        /// <summary>
        /// Called under the queue lock after an idle timeout. While the pool runs, a thread stays
        /// if the count is at or below MinThreads; otherwise it removes itself and leaves.
        /// </summary>
        bool ReleaseThread(Thread t)
        {
            if (!mbStopped && mThreadsCreated.Count <= MinThreads)
                return false;

            mThreadsCreated.Remove(t);

            mLog.DebugFormat(
                "Thread leaving. {0} still running", mThreadsCreated.Count);
            return true;
        }

        /// <summary>
        /// -1 means unset. The defaults are four threads per processor for the maximum and one per
        /// processor for the minimum, so 8 processors give 32 and 8.
        /// </summary>
        void InitThreadRange()
        {
            if (MaxThreads == -1)
            {
                SetMaxThreads(Environment.ProcessorCount * 4);
            }

            if (MinThreads == -1)
            {
                SetMinThreads(Environment.ProcessorCount);
            }
        }

        int MaxThreads = -1;
        int MinThreads = -1;
        readonly ThreadsAttendingMethod mThreadsAttendingMethod = new ThreadsAttendingMethod();

        WorkerThreadPool()
        {
            InitThreadRange();
        }

        class WorkItem
        {
            internal ThreadStart Method;
            /// <summary>
            /// Stamped in UTC when the item is created and used for the wait-time logs and
            /// GetThreadsToCreate's age checks.
            /// </summary>
            internal readonly DateTime EnqueueTime = DateTime.UtcNow;
            internal IConnectionFromClient Conn;
        }

        static readonly ILog mLog = LogManager.GetLogger("WorkerThreadPool");
        static readonly ILog mChannelLog = LogManager.GetLogger("Channel");
        static object mGlobalLock = new object();

        readonly Queue<WorkItem> mEnqueuedWorkItems = new Queue<WorkItem>();
        readonly List<Thread> mThreadsCreated = new List<Thread>();
        bool mbStopped = false;

        /// <summary>
        /// Tracks which threads are running a work item and since when, using its own lock on the
        /// list, which is separate from the queue lock.
        /// </summary>
        class ThreadsAttendingMethod
        {
            internal class ThreadAttendingMethod
            {
                internal WorkItem Work;
                internal Thread RunningThread;
                /// <summary>
                /// Local time, compared only with DateTime.Now inside this class, unlike WorkItem's
                /// UTC stamp.
                /// </summary>
                internal readonly DateTime Started = DateTime.Now;
            }

            List<ThreadAttendingMethod> mList = new List<ThreadAttendingMethod>();

            internal void Add(WorkItem workItem)
            {
                lock (mList)
                {
                    ThreadAttendingMethod info = new ThreadAttendingMethod();
                    info.Work = workItem;
                    info.RunningThread = Thread.CurrentThread;
                    mList.Add(info);
                }
            }

            /// <summary>
            /// Removes the last entry for the calling thread, scanning backwards, so it must run on
            /// the thread that called Add.
            /// </summary>
            internal void Remove()
            {
                int id = Thread.CurrentThread.ManagedThreadId;
                lock (mList)
                {
                    for (int i = mList.Count - 1; i >= 0; i--)
                    {
                        if (mList[i].RunningThread.ManagedThreadId != id)
                            continue;

                        mList.RemoveAt(i);
                        break;
                    }
                }
            }

            /// <summary>
            /// Counts entries started more than the given number of seconds ago; with 5 this feeds
            /// the 0.75 check in GetThreadsToCreate.
            /// </summary>
            internal int NumOfThreadsBusyMoreThanTheseSeconds(int seconds)
            {
                lock (mList)
                {
                    if (mList.Count == 0)
                        return 0;

                    DateTime dt = DateTime.Now;

                    int count = 0;
                    foreach (ThreadAttendingMethod i in mList)
                    {
                        if ((dt - i.Started).TotalSeconds > seconds)
                            count++;
                    }

                    return count;
                }
            }

            internal List<int> IdOfThreadsBusyMoreThanTheseSeconds(int seconds)
            {
                List<int> threads = new List<int>();
                lock (mList)
                {
                    if (mList.Count == 0)
                        return threads;

                    DateTime dt = DateTime.Now;
                    foreach (ThreadAttendingMethod i in mList)
                    {
                        if ((dt - i.Started).TotalSeconds > seconds)
                            threads.Add(i.RunningThread.ManagedThreadId);
                    }
                }
                return threads;
            }

            /// <summary>
            /// Matches the connection by reference and returns the first entry found, or null.
            /// </summary>
            internal ThreadAttendingMethod FindByConn(IConnectionFromClient conn)
            {
                lock (mList)
                {
                    foreach (ThreadAttendingMethod i in mList)
                    {
                        if (i.Work.Conn != conn)
                            continue;

                        return i;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Body of each pool thread: it keeps taking work until GetWork returns null or an
        /// interrupt ends the loop.
        /// </summary>
        class WorkerThread
        {
            internal WorkerThread(WorkerThreadPool pool, ThreadsAttendingMethod threadsAttendingMethod)
            {
                mPool = pool;
                mThreadsAttendingMethod = threadsAttendingMethod;
                mIni = Environment.TickCount;
            }

            internal void Run()
            {
                // An interrupt raised during GetWork's wait reaches the outer catch and ends the
                // thread quietly; one raised inside the delegate is caught by the inner handler
                // instead.
                try
                {
                    LogInit.InitLogForWorkerThread();

                    mWorkerThreadLog.DebugFormat (
                        "WorkerThread.Run: Started. Took {0} ms. ThId: {1}",
                        Environment.TickCount - mIni,
                        Thread.CurrentThread.ManagedThreadId);

                    while (true)
                    {
                        LogInit.InitLogForWorkerThread();
                        mWorkerThreadLog.DebugFormat (
                            "WorkerThread.Run: Going to GetWork. ThId: {0}", 
                            Thread.CurrentThread.ManagedThreadId); 

                        int ini = Environment.TickCount;
                        WorkItem workItem = mPool.GetWork();
                        if (workItem == null)
                            return;

                        mWorkerThreadLog.DebugFormat (
                            "WorkerThread.Run: Work retrieved. ThId: {0}. {1} ms. conn {2,4}", 
                            Thread.CurrentThread.ManagedThreadId, Environment.TickCount - ini, 
                            workItem.Conn.GetConnId());

                        // The entry is added before the delegate runs and removed in finally, so a
                        // thrown exception neither kills the thread nor leaves a stale busy entry.
                        mThreadsAttendingMethod.Add(workItem);

                        try
                        {
                            workItem.Method();
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from the delegate are logged, and the loop goes back for
                            // more work.
                            mWorkerThreadLog.ErrorFormat("WorkerThread.Run: {0} {1}",
                                ex.GetType(), ex.Message);
                            mWorkerThreadLog.Debug(ex.StackTrace);
                        }
                        finally
                        {
                            mThreadsAttendingMethod.Remove();
                        }
                    }
                }
                catch (ThreadInterruptedException)
                {
                }
            }

            readonly int mIni;
            readonly WorkerThreadPool mPool;
            readonly ThreadsAttendingMethod mThreadsAttendingMethod;

            static readonly ILog mWorkerThreadLog = LogManager.GetLogger("WorkerThread");
        }

        /// <summary>
        /// The pool needs only two things from a connection: liveness, used to skip dead queued
        /// work, and an id for log lines.
        /// </summary>
        internal interface IConnectionFromClient
        {
            bool IsAlive();
            long GetConnId();
        }
    }
}
