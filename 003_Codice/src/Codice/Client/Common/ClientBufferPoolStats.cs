/*
 * Periodically logs a buffer pool's configuration and statistics at debug level on a timer thread
 * until Stop disposes the timer.
 */
using System;
using System.Threading;

using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.Client.Common
{
    public class ClientBufferPoolStats
    {
        public static ClientBufferPoolStats Start(int intervalMinutes, FlexibleBufferPool bufferPool)
        {
            // Minutes become milliseconds, and zero or negative input falls back to 30: an input
            // of 0 gives 30 * 60 * 1000 = 1800000 ms. The same value is the due time and the
            // period, so the first log line appears after one full interval.
            int freqInMilisec = GetStatsFrequencyInMinutes(intervalMinutes) * 60 * 1000;

            return new ClientBufferPoolStats(new Timer(
                new TimerCallback(PrintStats), bufferPool, freqInMilisec, freqInMilisec));
        }

        ClientBufferPoolStats(Timer timer)
        {
            mStatsTimer = timer;
        }

        public void Stop()
        {
            mStatsTimer.Dispose();
        }

        static int GetStatsFrequencyInMinutes(int statsFrequencyInMinutes)
        {
            return statsFrequencyInMinutes <= 0 ? DEFAULT_BUFFER_STATS_INTERVAL : statsFrequencyInMinutes;
        }

        static void PrintStats(object state)
        {
            FlexibleBufferPool bufferPool = (FlexibleBufferPool)state;
            try
            {
                foreach (string statsEntry in bufferPool.GetConfig())
                    mLog.Debug(statsEntry);

                foreach (string statsEntry in bufferPool.GetStats())
                    mLog.Debug(statsEntry);

            }
            catch (Exception ex)
            {
                // Errors are logged rather than thrown because the method runs as a timer callback
                // on a pool thread.
                mLog.ErrorFormat(
                    "Buffer pool stats cannot be printed. Error:{0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        readonly Timer mStatsTimer;

        const int DEFAULT_BUFFER_STATS_INTERVAL = 30;

        static readonly ILog mLog = LogManager.GetLogger("BufferPool");
    }
}
