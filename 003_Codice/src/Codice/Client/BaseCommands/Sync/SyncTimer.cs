/*
 * Accumulates elapsed milliseconds and call counts for each sync stage in one process-wide
 * instance. A caller records Environment.TickCount when a stage starts and passes that value to
 * UpdateTimer when it ends. GetDeltaTime gives the time added by the latest update, and
 * GetStatistics or Print lists the totals.
 */
using System;
using System.Collections.Generic;
using Codice.LogWrapper;
using System.Text;

namespace Codice.Client.BaseCommands.Sync
{
    public class SyncTimer
    {
        public class TimerData
        {
            public int PreviousTime = 0;
            public int Time = 0;
            public int Count = 0;
        }

        public enum SyncTimerTypes
        {
            ConnectForeignSCM,
            GetForeignChangesets,
            PullCommits,
            ApplyChanges,
            CheckInChanges,
            CalculateDiff,
            UploadData,
            GetExternalData,
            GetTrees,
            GetForeignTrees,
            UpdateTree,
            PushCommits,
            GetPartialTrees,
            BuildForeignTrees,
            BlobObjects,
            DownloadRevisionData,
            BuildForeignXlinks,
            MapRevisions,
            MapChangeset,
            SetAttributes
        };

        /// <summary>
        /// Lazily creates the shared instance on first call; totals then accumulate for the process
        /// lifetime.
        /// </summary>
        public static SyncTimer Get()
        {
            if (mInstance == null)
                mInstance = new SyncTimer();

            return mInstance;
        }

        public void UpdateTimer(SyncTimerTypes timer, int ini)
        {
            UpdateTimer(timer, ini, 1);
        }

        /// <summary>
        /// Example: ini 1000 and TickCount 1250 give end 250. Time goes from 400 to 650,
        /// PreviousTime becomes 400, and Count grows by count.
        /// </summary>
        public void UpdateTimer(SyncTimerTypes timer, int ini, int count)
        {
            int end = Environment.TickCount - ini;

            TimerData data;
            if (!mValues.TryGetValue(timer, out data))
            {
                data = new TimerData();
                mValues[timer] = data;
            }

            data.PreviousTime = data.Time;
            data.Count += count;
            data.Time += end;
        }

        /// <summary>
        /// Returns 0 for a timer never updated; after the example above it returns 250.
        /// </summary>
        public int GetDeltaTime(SyncTimerTypes timer)
        {
            TimerData data;
            if (!mValues.TryGetValue(timer, out data)) return 0;

            return data.Time - data.PreviousTime;
        }

        public void Print()
        {
            mLog.InfoFormat(GetStatistics());
        }

        /// <summary>
        /// Lines follow enum order and skip unused timers, e.g. "PullCommits: 650ms (3)".
        /// </summary>
        public string GetStatistics()
        {
            StringBuilder sb = new StringBuilder();

            Array values = Enum.GetValues(typeof(Codice.Client.BaseCommands.Sync.SyncTimer.SyncTimerTypes));
            foreach (SyncTimer.SyncTimerTypes timerId in values)
            {
                TimerData data;
                if (!mValues.TryGetValue(timerId, out data))
                {
                    continue;
                }

                sb.AppendFormat("{0}: {1}ms ({2}) \n", timerId.ToString(), data.Time, data.Count);
            }

            return sb.ToString();
        }

        static SyncTimer mInstance;

        static readonly ILog mLog = LogManager.GetLogger("sync");
        Dictionary<SyncTimerTypes, TimerData> mValues = new Dictionary<SyncTimerTypes, TimerData>();
    }
}
