/*
 * Holds per-phase elapsed times for a status run, filled in by GetStatusCmdImpl with
 * Environment.TickCount differences in milliseconds. The public fields are written directly by
 * that code. The start and stop marks together give a total.
 */
using System;

namespace Codice.Client.BaseCommands
{
    public class GetStatusTimer
    {
        long mStartTime;
        long mStopTime;

        public long beforeRecurseTime;
        public long pathResolverTime;
        public long getWorkspaceInfoTime;
        public long getWorkspaceTreeTime;
        public long displayObjectsTime;
        public long fsNodesTime;
        public long isSameFileCheck;
        public long checkChangedTime;
        public long checkExcludedTime;
        public long getStatusRecursive;
        public long pathCombineTime;
        public long printMethodTime;

        /// <summary>
        /// The caller supplies the start tick, while Stop reads the clock itself, so GetTotalTime
        /// is meaningful only after both have been called.
        /// </summary>
        public void Start(long startTime)
        {
            mStartTime = startTime;
        }

        public void Stop()
        {
            mStopTime = Environment.TickCount;
        }

        public long GetTotalTime()
        {
            return mStopTime - mStartTime;
        }

        /// <summary>
        /// Clears the phase counters but leaves the start and stop marks unchanged.
        /// </summary>
        public void Reset()
        {
            beforeRecurseTime = 0;
            pathResolverTime = 0;
            getWorkspaceInfoTime = 0;
            getWorkspaceTreeTime = 0;
            displayObjectsTime = 0;
            fsNodesTime = 0;
            isSameFileCheck = 0;
            checkChangedTime = 0;
            checkExcludedTime = 0;
            getStatusRecursive = 0;
            pathCombineTime = 0;
            printMethodTime = 0;
        }
    }
}
