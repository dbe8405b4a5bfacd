/*
 * Queues watcher events between producers calling AddEvent and a consumer blocking in
 * WaitForEvent. It also counts events not yet fully processed, so HasPendingEvents can tell
 * whether work remains. Start creates the holder and Finish detaches, drains and disposes it.
 * Every other method reads mPendingEvents once into a local so it keeps using one holder even if
 * Finish swaps it out meanwhile. The count rises in AddEvent and falls in EndProcessEvent or when
 * queued events are drained, so each event taken should be followed by one EndProcessEvent.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Codice.Client.Common.FsNodeReaders.Watcher
{
    public class PendingWatcherEvents
    {
        public bool HasPendingEvents()
        {
            // A read bracketed by StartReadEvents and EndReadEvents counts as pending even when
            // the queue is empty.
            if (mbIsReadingEvent)
                return true;

            PendingEvents pendingEvents = mPendingEvents;
            if (pendingEvents == null)
                return false;

            return Volatile.Read(ref pendingEvents.UnprocessedCount) > 0;
        }

        public void StartReadEvents()
        {
            mbIsReadingEvent = true; 
        }

        public void EndReadEvents()
        {
            mbIsReadingEvent = false; 
        }

        public void AddEvent(WatcherEvent evt)
        {
            PendingEvents pendingEvents = mPendingEvents;
            if (pendingEvents == null)
                return;

            // The count goes up before the add, so a consumer that takes the event and calls
            // EndProcessEvent never decrements ahead of it.
            Interlocked.Increment(ref pendingEvents.UnprocessedCount);

            // Adding after Finish has completed or disposed the collection throws; those
            // exceptions are swallowed, so a late event is dropped.
            try
            {
                pendingEvents.Events.Add(evt);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void Finish()
        {
            PendingEvents pendingEvents = mPendingEvents;
            // Detaching first makes new calls see null. CompleteAdding then wakes consumers
            // blocked in TryTake with false, so WaitForEvent returns null, before the rest is
            // drained and disposed.
            mPendingEvents = null;

            if (pendingEvents == null)
                return;

            pendingEvents.Events.CompleteAdding();
            CleanPendingEvents(pendingEvents);
            pendingEvents.Events.Dispose();
        }

        public void Start()
        {
            // A second Start keeps the existing queue and its events.
            if (mPendingEvents != null)
                return;

            mbIsReadingEvent = false;
            mPendingEvents = new PendingEvents();
        }

        public void Clean()
        {
            PendingEvents pendingEvents = mPendingEvents;
            if (pendingEvents == null)
                return;

            CleanPendingEvents(pendingEvents);
        }

        public WatcherEvent WaitForEvent()
        {
            PendingEvents pendingEvents = mPendingEvents;
            if (pendingEvents == null)
                return null;

            try
            {
                WatcherEvent evt;
                // A timeout of -1 waits without limit; TryTake returns false once adding is
                // complete and the queue is empty.
                if (pendingEvents.Events.TryTake(out evt, -1))
                    return evt;

                return null;
            }
            catch (ObjectDisposedException)
            {
                return null;
            }
            catch (Exception)
            {
                // Any other exception counts as shutdown if adding has completed, and is rethrown
                // otherwise.
                try
                {
                    if (pendingEvents.Events.IsCompleted)
                        return null;
                }
                catch (ObjectDisposedException)
                {
                    return null;
                }

                throw;
            }
        }

        public void EndProcessEvent()
        {
            PendingEvents pendingEvents = mPendingEvents;
            if (pendingEvents == null)
                return;

            // A decrement below zero is undone: a result of -1 adds back 1, leaving 0.
            int result = Interlocked.Decrement(ref pendingEvents.UnprocessedCount);

            if (result >= 0)
                return;

            // The field below should never become negative
            // but for some reason we saw some negative results
            // We did this to clear the negative result but we 
            // need to know WHY we are getting these results
            Interlocked.Add(ref pendingEvents.UnprocessedCount, -result);
        }

        static void CleanPendingEvents(PendingEvents pendingEvents)
        {
            try
            {
                int cleaned = 0;
                WatcherEvent evt;
                // Takes without waiting until the queue is empty, then subtracts the number taken;
                // e.g. a count of 2 with 3 drained gives -1, which is raised back to 0.
                while (pendingEvents.Events.TryTake(out evt))
                    cleaned++;

                int result = Interlocked.Add(ref pendingEvents.UnprocessedCount, -cleaned);

                if (result >= 0)
                    return;

                // The field below should never become negative
                // but for some reason we saw some negative results
                // We did this to clear the negative result but we 
                // need to know WHY we are getting these results
                Interlocked.Add(ref pendingEvents.UnprocessedCount, -result);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        class PendingEvents
        {
            /// <summary>
            /// With no backing collection given, BlockingCollection uses a ConcurrentQueue, so
            /// events come out in the order they were added.
            /// </summary>
            internal BlockingCollection<WatcherEvent> Events = new BlockingCollection<WatcherEvent>();
            /// <summary>
            /// A plain field so it can be passed by ref to Interlocked and Volatile.Read.
            /// </summary>
            internal int UnprocessedCount = 0;
        }

        PendingEvents mPendingEvents;
        volatile bool mbIsReadingEvent = false;
    }

    public class WatcherEvent
    {
        public enum EventType : byte
        {
            Changed,
            Created,
            Deleted,
            Moved,
            Clean
        }

        public string Path;
        public EventType Type;
        public bool bIsDirectory;
    }

    public class WatcherMovedEvent : WatcherEvent
    {
        public string OldPath;
    }
}
