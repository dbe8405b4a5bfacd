/*
 * Gathers timing figures for an update. Nothing is recorded until Initialize turns collection on,
 * which also enables the shared StatTimer counters. Each Timer value gets one Stopwatch, created
 * on first use and summed across repeated start/stop pairs. CompileDiskStats then copies a
 * snapshot of StatTimer's disk and download counters. Readers get both kinds through ITimerInfo,
 * and get null when stats are off or a timer has no entry.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Codice.Client.BaseCommands
{
    public class FastUpdateStats
    {
        public long DownloadedDataSize
        {
            get { return mDownloadedDataSize; }
        }

        public bool IsEnabled
        {
            get { return mbIsEnabled; }
        }

        public interface ITimerInfo
        {
            int NumTimes { get; }
            long ElapsedMilliseconds { get; }
        }

        /// <summary>
        /// Returns null when disabled or when the timer was never started or stopped.
        /// </summary>
        public ITimerInfo GetTimerInfo(Timer timer)
        {
            if (!mbIsEnabled)
                return null;

            TimerData data;
            if (!mTimers.TryGetValue(timer, out data))
                return null;
            return data;
        }

        /// <summary>
        /// Also returns null before CompileDiskStats has run, since the dictionary is only built
        /// there.
        /// </summary>
        public ITimerInfo GetDiskTimerInfo(StatTimer.KnownTimers timer)
        {
            if (!mbIsEnabled || mDiskTimers == null)
                return null;

            DiskTimerData data;
            if (!mDiskTimers.TryGetValue(timer, out data))
                return null;
            return data;
        }

        /// <summary>
        /// Must run before StartTimer and StopTimer for them to record anything.
        /// </summary>
        internal void Initialize()
        {
            mbIsEnabled = true;
            StatTimer.Enable();
        }

        /// <summary>
        /// Takes a snapshot: each call rebuilds the dictionary from StatTimer's current values, and
        /// later changes are not seen until the next call.
        /// </summary>
        internal void CompileDiskStats()
        {
            if (!mbIsEnabled)
                return;

            mDiskTimers = new Dictionary<StatTimer.KnownTimers, DiskTimerData>();

            AddDiskTimer(StatTimer.KnownTimers.timerDownload);
            AddDiskTimer(StatTimer.KnownTimers.timerGetObjectData);
            AddDiskTimer(StatTimer.KnownTimers.timerGetObjectsData);
            AddDiskTimer(StatTimer.KnownTimers.timerWrite);
            AddDiskTimer(StatTimer.KnownTimers.timerFileExists);
            AddDiskTimer(StatTimer.KnownTimers.timerDirectoryExists);
            AddDiskTimer(StatTimer.KnownTimers.timerBigFile);
            AddDiskTimer(StatTimer.KnownTimers.timerSmallFile);
            AddDiskTimer(StatTimer.KnownTimers.timerAdjustFile);
            AddDiskTimer(StatTimer.KnownTimers.timerCreateWriteFileStream);
            AddDiskTimer(StatTimer.KnownTimers.timerUncompressSmall);
            AddDiskTimer(StatTimer.KnownTimers.timerUncompressBig);
            AddDiskTimer(StatTimer.KnownTimers.timerWriteBig);
            AddDiskTimer(StatTimer.KnownTimers.timerWriteSmall);
            AddDiskTimer(StatTimer.KnownTimers.timerSetNonReadOnly);
            AddDiskTimer(StatTimer.KnownTimers.timerSetReadOnly);
            AddDiskTimer(StatTimer.KnownTimers.timerCheckChanged);
            AddDiskTimer(StatTimer.KnownTimers.timerChangedCalcHash);
            AddDiskTimer(StatTimer.KnownTimers.timerSetItemFSProtection);
            AddDiskTimer(StatTimer.KnownTimers.timerTimeStamp);

            // DownloadedDataSize stays 0 unless this runs while stats are enabled.
            mDownloadedDataSize = StatTimer.GetAmount(StatTimer.KnownAmounts.DownloadedDataSize);
        }

        internal void StartTimer(Timer timer)
        {
            if (!mbIsEnabled)
                return;
            GetTimer(timer).Start();
        }

        /// <summary>
        /// Count rises on stop, so NumTimes counts finished intervals; e.g. two start/stop pairs of
        /// 40 ms and 60 ms give NumTimes 2 and ElapsedMilliseconds 100.
        /// </summary>
        internal void StopTimer(Timer timer)
        {
            if (!mbIsEnabled)
                return;
            TimerData data = GetTimer(timer);
            data.Count++;
            data.Stop();
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated key; the dictionary is new on each CompileDiskStats
        /// call and each timer is listed once there.
        /// </summary>
        void AddDiskTimer(StatTimer.KnownTimers timer)
        {
            mDiskTimers.Add(timer, new DiskTimerData(
                StatTimer.GetTimer(timer),
                StatTimer.GetHitCount(timer)));
        }

        /// <summary>
        /// Creates the entry on demand, so a stop without an earlier start still creates the entry
        /// and counts one.
        /// </summary>
        TimerData GetTimer(Timer timer)
        {
            TimerData data;
            if (!mTimers.TryGetValue(timer, out data))
            {
                data = new TimerData();
                mTimers[timer] = data;
            }
            return data;
        }

        private Dictionary<Timer, TimerData> mTimers =
            new Dictionary<Timer, TimerData>();
        /// <summary>
        /// Off by default: until Initialize runs, the timer calls do nothing and every reader
        /// returns null.
        /// </summary>
        private bool mbIsEnabled = false;

        /// <summary>
        /// Live measurement: the Stopwatch runs only between Start and Stop and adds up every
        /// interval.
        /// </summary>
        private class TimerData : ITimerInfo
        {
            public int NumTimes { get { return Count; } }
            public long ElapsedMilliseconds { get { return Time.ElapsedMilliseconds; } }

            public void Start()
            {
                Time.Start();
            }

            public void Stop()
            {
                Time.Stop();
            }

            internal int Count = 0;

            Stopwatch Time = new Stopwatch();
        }

        /// <summary>
        /// A fixed copy of one StatTimer counter, taken when CompileDiskStats runs.
        /// </summary>
        private class DiskTimerData : ITimerInfo
        {
            internal DiskTimerData(long elapsedMilliseconds, int count)
            {
                mElapsedMilliseconds = elapsedMilliseconds;
                mCount = count;
            }

            public int NumTimes
            {
                get { return mCount; }
            }

            public long ElapsedMilliseconds
            {
                get { return mElapsedMilliseconds; }
            }

            private long mElapsedMilliseconds;
            private int mCount;
        }

        Dictionary<StatTimer.KnownTimers, DiskTimerData> mDiskTimers;
        long mDownloadedDataSize;

        /// <summary>
        /// The update steps measured through StartTimer and StopTimer; each value gets its own
        /// entry in mTimers.
        /// </summary>
        public enum Timer
        {
            CompileInfo,
            GetTargetConfiguration,
            GetCurrentConfiguration,
            CheckUpdateRequirements,
            CalculateChanges,
            GetBasicChanges,
            GetExtendedChanges,
            CheckChangesRequirements,
            ApplyChanges,
            SetupTargetRepository,
            DoApplyChanges,
            Added,
            Moved,
            Deleted,
            Changed,
            FSProtections,
            SetDirectoriesRevisions,
            SetLoadedChangeset,
            CheckCloakedRestrictions,
        }
    }
}
