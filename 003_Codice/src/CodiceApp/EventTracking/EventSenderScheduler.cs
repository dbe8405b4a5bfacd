/*
 * Runs event uploads on a background thread. The thread first sends every pending events file. It
 * then repeatedly waits for the interval or a pulse and sends the current process's file. Ending
 * sets a finished flag under mLock and pulses the waiting thread. EndAndSendEvents then sends once
 * on the caller's thread, while EndAndSendEventsAsync leaves that single final send to the
 * background thread.
 */
using System;
using System.Threading;

using Codice.LogWrapper;

namespace CodiceApp.EventTracking
{
    public class EventSenderScheduler
    {
        public EventSenderScheduler(
            EventSender.IRestApi restApi,
            string eventStoragePath,
            int intervalMs)
        {
            mEventSenderRestApi = restApi;
            mEventStoragePath = eventStoragePath;
            mInterval = intervalMs;
        }

        public void Launch()
        {
            mLog.Debug("Launch");

            // The thread body ignores its parameter, and all state comes from this instance.
            Thread eventsThread = new Thread(delegate(object parameter)
            {
                TaskLoopThread();
            });

            // A background thread does not keep the process alive on exit.
            eventsThread.IsBackground = true;
            eventsThread.Name = "Plastic SCM Event Sender Scheduler thread";
            eventsThread.Start();
        }

        /// <summary>
        /// The last send happens here without retries. The loop thread sees no final send
        /// requested, so the file is not sent a second time.
        /// </summary>
        public void EndAndSendEvents()
        {
            mLog.Debug("EndAndSendEvents");

            SetAsFinished();

            SendEventsWithoutRetries(
                mEventSenderRestApi, mEventStoragePath);
        }

        /// <summary>
        /// Returns at once. Once woken, the background thread sends one last time with a single
        /// open attempt and then exits.
        /// </summary>
        public void EndAndSendEventsAsync()
        {
            mLog.Debug("EndAndSendEventsAsync");

            SetAsFinishedWithLastSendNeeded();
        }

        /// <summary>
        /// After the initial pass over every file, each iteration sleeps first, so the next send
        /// waits a full interval unless an end call pulses.
        /// </summary>
        void TaskLoopThread()
        {
            SendAllEventsWithRetries(
                mEventSenderRestApi, mEventStoragePath);

            while (!IsFinished())
            {
                SleepUntilNextWorkload();

                bool isFinished = false;
                // While the scheduler runs, this is always true. Once it has finished, the value
                // reflects whether the async end asked for a final send.
                bool sendEvents = IsSendNeeded(out isFinished);

                if (isFinished)
                {
                    if (sendEvents)
                        SendEventsWithoutRetries(
                            mEventSenderRestApi, mEventStoragePath);

                    return;
                }

                // Regular periodic send, using the retrying open.
                SendEventsWithRetries(
                    mEventSenderRestApi, mEventStoragePath);
            }
        }

        /// <summary>
        /// These wrappers log and swallow every exception, so a failed send never ends the loop
        /// thread.
        /// </summary>
        static void SendAllEventsWithRetries(
            EventSender.IRestApi restApi, string eventStoragePath)
        {
            try
            {
                mLog.Debug("Going to send all pending events");

                EventSender.SendAllEventsWithRetries(
                    restApi, eventStoragePath);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error sending all pending events: {0}", ex.Message);
                mLog.DebugFormat("Stacktrace: {0}", ex.StackTrace);
            }
        }

        static void SendEventsWithRetries(
            EventSender.IRestApi restApi, string eventStoragePath)
        {
            try
            {
                mLog.Debug("Going to send events");

                EventSender.SendEventsWithRetries(
                    restApi, eventStoragePath);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error sending events: {0}", ex.Message);
                mLog.DebugFormat("Stacktrace: {0}", ex.StackTrace);
            }
        }

        static void SendEventsWithoutRetries(
            EventSender.IRestApi restApi, string eventStoragePath)
        {
            try
            {
                mLog.Debug("Going to send events (no retries)");

                EventSender.SendEventsWithoutRetries(
                    restApi, eventStoragePath);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error sending events (no retries): {0}", ex.Message);
                mLog.DebugFormat("Stacktrace: {0}", ex.StackTrace);
            }
        }

        void SleepUntilNextWorkload()
        {
            lock (mLock)
            {
                // Wait releases mLock while sleeping, which lets the end calls take the lock and
                // pulse. It returns after mInterval milliseconds or on that pulse.
                Monitor.Wait(mLock, mInterval);
            }
        }

        /// <summary>
        /// Pulse wakes the loop thread only if it is waiting at that moment. Otherwise the flag is
        /// picked up at the loop's next check.
        /// </summary>
        void SetAsFinished()
        {
            lock (mLock)
            {
                mIsFinished = true;
                Monitor.Pulse(mLock);
            }
        }

        void SetAsFinishedWithLastSendNeeded()
        {
            lock (mLock)
            {
                mIsFinished = true;
                mIsLastSendNeeded = true;

                Monitor.Pulse(mLock);
            }
        }

        bool IsFinished()
        {
            lock (mLock)
            {
                return mIsFinished;
            }
        }

        bool IsSendNeeded(out bool isFinished)
        {
            lock (mLock)
            {
                isFinished = mIsFinished;

                if (!isFinished) return true;

                return mIsLastSendNeeded;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("EventSenderScheduler");

        readonly int mInterval;
        readonly string mEventStoragePath;
        readonly EventSender.IRestApi mEventSenderRestApi;

        /// <summary>
        /// Guards both flags and serves as the monitor for Wait and Pulse.
        /// </summary>
        readonly object mLock = new object();

        bool mIsFinished = false;
        bool mIsLastSendNeeded = false;
    }
}
