/*
 * Holds pending moved-from events keyed by their cookie until a matching moved-to event claims
 * them. AddMovedFrom stores an event with the tick it arrived, TryGetMovedFrom takes it out when a
 * cookie matches, and GetOutOfDateMovedFrom evicts and returns candidates older than
 * OUT_OF_DATE_TICKS so they can be handled as unpaired. Every access locks the dictionary, so
 * producers and the expiry check can run on different threads.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.Client.Common.FsNodeReaders.Inotify
{
    internal class InotifyWatcher_MovedFromCandidates
    {
        internal bool IsEmpty()
        {
            lock (mCandidates)
            {
                return mCandidates.Count == 0;
            }
        }

        internal void AddMovedFrom(InotifyEvent movedFrom)
        {
            lock (mCandidates)
            {
                // A repeated cookie replaces the earlier candidate and restarts its age.
                mCandidates[movedFrom.Cookie] = new MovedCandidate(movedFrom);
            }
        }

        internal bool TryGetMovedFrom(uint cookie, out InotifyEvent movedFrom)
        {
            lock (mCandidates)
            {
                if (!mCandidates.TryGetValue(cookie, out MovedCandidate candidate))
                {
                    movedFrom = InotifyEvent.Default;
                    return false;
                }
                mCandidates.Remove(cookie);
                movedFrom = candidate.MovedFrom;
                return true;
            }
        }

        internal IList<InotifyEvent> GetOutOfDateMovedFrom()
        {
            lock (mCandidates)
            {
                // Returns null, not an empty list, when nothing is pending, so callers must handle
                // both.
                if (mCandidates.Count == 0)
                    return null;

                IList<InotifyEvent> res = new List<InotifyEvent>();

                int currentTickCount = Environment.TickCount;

                foreach (MovedCandidate checkCandidate in mCandidates.Values)
                {
                    // Int subtraction of TickCount values stays correct across the counter's
                    // wraparound. Example: added at 1000 and checked at 1600 gives an age of 600,
                    // which is at least 500, so the candidate expires.
                    if (currentTickCount - checkCandidate.TickCount < OUT_OF_DATE_TICKS)
                        continue;

                    mLog.DebugFormat(
                        "InotifyWatcher. MovedFrom {0} name {1} is too old ({2} ms).",
                        checkCandidate.MovedFrom.WatchDescriptor,
                        checkCandidate.MovedFrom.Name,
                        currentTickCount - checkCandidate.TickCount);

                    res.Add(checkCandidate.MovedFrom);
                }

                // Removal happens after the scan because the dictionary can't change while it is
                // being enumerated.
                foreach (InotifyEvent candidate in res)
                    mCandidates.Remove(candidate.Cookie);

                return res;
            }
        }

        internal void Clear()
        {
            lock (mCandidates)
            {
                mCandidates.Clear();
            }
        }

        private Dictionary<uint, MovedCandidate> mCandidates = new Dictionary<uint, MovedCandidate>();

        private static readonly ILog mLog = LogManager.GetLogger("WatcherFsNodesReader");

        internal const int OUT_OF_DATE_TICKS = 500;

        private class MovedCandidate
        {
            internal readonly InotifyEvent MovedFrom;
            internal readonly int TickCount;

            internal MovedCandidate(InotifyEvent movedFrom)
            {
                MovedFrom = movedFrom;
                TickCount = Environment.TickCount;
            }
        }
    }
}
