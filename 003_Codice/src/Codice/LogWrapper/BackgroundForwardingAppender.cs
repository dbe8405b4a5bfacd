using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Util;

namespace Codice.LogWrapper
{
    /// <summary>
    /// Based on the BackgroundBufferAppender from the SmartInspect Milestone 2
    /// (http://blog.gurock.com/wp-content/files/log4net-9585.zip)
    /// Append method does not block anymore. Each log event is queued into an applicative queue
    /// Log events are processed by a dedicated thread
    /// That way it behaves exactly the same as the PatternAppender. The only difference is
    /// that the writing is done using a different thread so in hard failures we should be able to
    /// show the failure cause and so on.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal class BackgroundForwardingAppender : ForwardingAppender
    {
        /// <summary>
        /// The thread is a background thread, so it does not keep the process alive; it is started
        /// in ActivateOptions, once Name is known.
        /// </summary>
        public BackgroundForwardingAppender()
        {
            mWorker = new Thread(new ThreadStart(ProccessEvents));
            mWorker.IsBackground = true;
        }

        public override void ActivateOptions()
        {
            mWorker.Name = "BackgroundForwardingAppender '" + Name + "' - worker";
            // Starting a Thread twice throws, so ActivateOptions must be called only once.
            mWorker.Start();

            base.ActivateOptions();
        }

        protected override void OnClose()
        {
            lock (mEventsLock)
            {
                // Set under the lock together with PulseAll, so a waiting worker cannot miss the
                // flag. Once set, Append drops new events while the worker drains the ones already
                // queued.
                mbIsClosing = true;
                Monitor.PulseAll(mEventsLock);
            }

            // Blocks until the queue is empty, so closing waits for every pending event to be
            // written.
            mWorker.Join();

            base.OnClose();
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            if (loggingEvent == null)
                return;

            // Fix all LoggingEvent so the event fields can be read from
            // another thread.
            loggingEvent.Fix |= COMMON_FIX_FLAGS;

            lock (mEventsLock)
            {
                if (mbIsClosing)
                    return;

                mQueue.Enqueue(loggingEvent);
                Monitor.Pulse(mEventsLock);
            }
        }

        protected override void Append(LoggingEvent[] loggingEvents)
        {
            if (loggingEvents == null || loggingEvents.Length == 0)
                return;

            // Fix all LoggingEvents so the event fields can be read from
            // another thread.
            for (int i = 0; i < loggingEvents.Length; i++)
            {
                LoggingEvent loggingEvent = loggingEvents[i];

                if (loggingEvent == null)
                    continue;

                loggingEvent.Fix |= COMMON_FIX_FLAGS;
            }

            lock (mEventsLock)
            {
                if (mbIsClosing)
                    return;

                for (int i = 0; i < loggingEvents.Length; i++)
                {
                    if (loggingEvents[i] == null)
                        continue;

                    mQueue.Enqueue(loggingEvents[i]);
                }

                // Pump it
                Monitor.Pulse(mEventsLock);
            }
        }

        void ProccessEvents()
        {
            while (true)
            {
                LoggingEvent ev;

                lock (mEventsLock)
                {
                    // Wait until there are events to deliver.
                    while (mQueue.Count == 0)
                    {
                        // Exit if we are supposed to shut down.
                        if (mbIsClosing)
                            return;

                        // Returns only when pulsed; the loop checks the count again, and the
                        // closing flag is checked only while the queue is empty.
                        Monitor.Wait(mEventsLock);
                    }

                    ev = mQueue.Dequeue();
                }

                try
                {
                    // Written outside the lock, so a slow forward appender does not block callers
                    // of Append.
                    base.Append(ev);
                }
                catch (Exception ex)
                {
                    LogLog.Error(
                        typeof(BackgroundForwardingAppender), 
                        "BackgroundForwardingAppender '" + Name + "' worker swallowed an exception", ex);
                }
            }
        }

        const FixFlags COMMON_FIX_FLAGS = FixFlags.ThreadName | FixFlags.Properties;

        readonly object mEventsLock = new object();
        readonly Queue<LoggingEvent> mQueue = new Queue<LoggingEvent>();

        readonly Thread mWorker;
        bool mbIsClosing = false;
    }
}
