/*
 * Builds the speed and remaining-time suffix shown during a transfer. A caller keeps one
 * ProgressData per transfer and calls ForTransfer on each update with the current time and byte
 * counts. Nothing is shown until seven seconds have passed. After that the text is rebuilt at most
 * once per period of over one second, using the bytes moved in that period; between rebuilds the
 * last string is reused. The speed is smoothed across periods with an exponential moving average,
 * and the remaining time comes from that average and the bytes still to send.
 */
using System;

namespace Codice.Client.BaseCommands
{
    public static class BuildProgressSpeedAndRemainingTime
    {
        /// <summary>
        /// State carried between ForTransfer calls; StartNewPeriod is how a refresh is recorded.
        /// </summary>
        public class ProgressData
        {
            public bool HasRemainingTimeBeenShown { get; private set; }

            public double AverageSpeedInMbps { get; private set; }

            /// <summary>
            /// Bytes counted up to the start of the current period; each StartNewPeriod adds that
            /// period's bytes.
            /// </summary>
            public long TransferredAtStartOfPeriodInBytes { get; private set; }

            public string SpeedAndRemainingTimeString { get; private set; }

            public DateTime StartOfCurrentPeriodTime { get; private set; }

            public DateTime StartTime { get; private set; }

            /// <summary>
            /// Both the overall start and the period start begin at startTime, with zero speed and
            /// empty text.
            /// </summary>
            public ProgressData(DateTime startTime)
            {
                StartTime = startTime;
                mIsStarted = false;

                TransferredAtStartOfPeriodInBytes = 0;
                StartNewPeriod(startTime, 0, string.Empty, string.Empty, 0);
            }

            /// <summary>
            /// Replaces StartTime only on the first call. The current period start keeps the value
            /// the constructor set.
            /// </summary>
            public void StartTimerIfNotStarted(DateTime startTime)
            {
                if (mIsStarted)
                    return;

                mIsStarted = true;
                StartTime = startTime;
            }

            public void StartNewPeriod(
                DateTime startTime,
                double averageSpeed,
                string speedString,
                string remainingTimeString,
                long bytesTransferredInCurrentPeriod)
            {
                AverageSpeedInMbps = averageSpeed;
                SpeedAndRemainingTimeString = speedString + remainingTimeString;
                TransferredAtStartOfPeriodInBytes += bytesTransferredInCurrentPeriod;
                StartOfCurrentPeriodTime = startTime;

                // Once a remaining time has been printed, later refreshes keep printing it even
                // under 60 seconds. A refresh with an empty remaining string clears the flag.
                HasRemainingTimeBeenShown = !string.IsNullOrEmpty(remainingTimeString);
            }

            bool mIsStarted;
        }

        public static string ForTransfer(
            ProgressData progressData,
            DateTime now,
            long totalBytes,
            long transferredBytes,
            double smoothingFactor,
            string remainingMessage)
        {
            // Computed before the early returns, but used only when a refresh happens.
            long bytesTransferredInCurrentPeriod = transferredBytes - progressData.TransferredAtStartOfPeriodInBytes;

            // Example: with StartTime at 0 s, calls at 3 s and 6.9 s return empty; from 7 s on the
            // speed can show.
            if (!ShouldShowTransferSpeed(GetElapsedTime(progressData.StartTime, now)))
                return string.Empty;

            TimeSpan ellapsedFromPeriodStart = GetElapsedTime(progressData.StartOfCurrentPeriodTime, now);

            // Example: if the period started at 10.0 s, a call at 10.8 s returns the cached string
            // and a call at 11.2 s refreshes it.
            if (!ShouldRefreshTransferString(ellapsedFromPeriodStart))
                return progressData.SpeedAndRemainingTimeString;

            // prevBytes is 0, so the delta is exactly the bytes moved in this period.
            double speedInCurrentPeriod = CalculateSpeedInMbps(
                    prevBytes: 0,
                    currBytes: bytesTransferredInCurrentPeriod,
                    ellapsedMs: ellapsedFromPeriodStart.TotalMilliseconds);

            double averageSpeed = GetAverageSpeed(progressData.AverageSpeedInMbps, speedInCurrentPeriod, smoothingFactor);

            string newSpeedString = GetSpeedString(averageSpeed);

            string newRemainingTimeString = GetRemainingTimeString(
                        progressData.HasRemainingTimeBeenShown,
                        averageSpeed,
                        totalBytes - transferredBytes,
                        remainingMessage);

            // Moves the period start to now and adds this period's bytes, so
            // TransferredAtStartOfPeriodInBytes equals transferredBytes afterwards.
            progressData.StartNewPeriod(
                now,
                averageSpeed,
                newSpeedString,
                newRemainingTimeString,
                bytesTransferredInCurrentPeriod);

            return newSpeedString + newRemainingTimeString;
        }

        // For testing
        public static string GetSpeedStringForTesting(double currentMbps)
        {
            return GetSpeedString(currentMbps);
        }

        /// <summary>
        /// Rounds to a whole number and right-aligns it in three characters: 12.6 gives " - 13
        /// mbps".
        /// </summary>
        static string GetSpeedString(double currentMbps)
        {
            return string.Format(" - {0,3:0} mbps", currentMbps);
        }

        // For testing
        public static string GetRemainingTimeStringForTesting(
            bool hasRemainingTimeBeenShown,
            double averageMbps,
            long remainingBytes,
            string remainingMessage)
        {
            return GetRemainingTimeString(
                hasRemainingTimeBeenShown, averageMbps, remainingBytes, remainingMessage);
        }

        /// <summary>
        /// Zero speed gives no text. Until a remaining time has been shown, estimates under 60 s
        /// are hidden. Only Hours, Minutes and Seconds are printed, so whole days in the TimeSpan
        /// don't appear; 90 minutes prints 01:30:00.
        /// </summary>
        static string GetRemainingTimeString(
            bool hasRemainingTimeBeenShown,
            double averageMbps,
            long remainingBytes,
            string remainingMessage)
        {
            if (averageMbps == 0)
                return string.Empty;

            TimeSpan remainingTime = CalculateRemainingTime(averageMbps, remainingBytes);
            if (!hasRemainingTimeBeenShown && remainingTime.TotalSeconds < 60.0)
                return string.Empty;

            return string.Format(" - {0:00}:{1:00}:{2:00} {3}",
               remainingTime.Hours, remainingTime.Minutes, remainingTime.Seconds, remainingMessage);
        }

        // For testing
        public static TimeSpan CalculateRemainingTimeForTesting(double mbps, long remainingBytes)
        {
            return CalculateRemainingTime(mbps, remainingBytes);
        }

        /// <summary>
        /// Divides the bits left by bits per second, taking one mbps as 1024*1024 bits per second.
        /// Example: 8,388,608 bytes at 8 mbps is 67,108,864 bits / 8,388,608 bits/s = 8 s. Zero
        /// speed or a result too large for TimeSpan gives MaxValue; no bytes left or infinite speed
        /// gives zero.
        /// </summary>
        static TimeSpan CalculateRemainingTime(double mbps, long remainingBytes)
        {
            if (mbps == 0)
                return TimeSpan.MaxValue;

            if (remainingBytes == 0 || double.IsPositiveInfinity(mbps))
                return TimeSpan.Zero;

            double remainingMegaBits = remainingBytes * BYTES_TO_BITS;
            double remainingBits = mbps * BYTES_IN_KILOBYTE * BYTES_IN_KILOBYTE;
            double remainingTimeInSeconds = remainingMegaBits / remainingBits;

            try
            {
                return TimeSpan.FromSeconds(remainingTimeInSeconds);
            }
            catch (OverflowException)
            {
                return TimeSpan.MaxValue;
            }
        }

        // For testing
        public static double CalculateSpeedInMbpsForTesting(long prevBytes, long currBytes, double ellapsedMs)
        {
            return CalculateSpeedInMbps(prevBytes, currBytes, ellapsedMs);
        }

        /// <summary>
        /// Example: 2,621,440 bytes in 2,000 ms is 2,621,440 * 8 / 1024 / 1024 = 20 megabits over 2
        /// s, or 10 mbps. No forward progress gives 0, and zero elapsed time gives positive
        /// infinity.
        /// </summary>
        static double CalculateSpeedInMbps(long prevBytes, long currBytes, double ellapsedMs)
        {
            if (currBytes <= prevBytes)
                return 0;

            if (ellapsedMs == 0)
                return double.PositiveInfinity;

            double transferredBits = (currBytes - prevBytes) * BYTES_TO_BITS / BYTES_IN_KILOBYTE / BYTES_IN_KILOBYTE;
            double elapsedSeconds = ellapsedMs / MILISECONDS_IN_SECOND;

            return transferredBits / elapsedSeconds;
        }

        static TimeSpan GetElapsedTime(DateTime start, DateTime now)
        {
            return now - start;
        }

        /// <summary>
        /// Exponential moving average; a zero current average takes the period speed unchanged.
        /// Example: average 10, period speed 20 and factor 0.2 give 0.2*20 + 0.8*10 = 12.
        /// </summary>
        static double GetAverageSpeed(double currentAverageSpeed, double lastPeriodSpeed, double smoothingFactor)
        {
            if (currentAverageSpeed == 0)
                return lastPeriodSpeed;

            return smoothingFactor * lastPeriodSpeed + (1.0 - smoothingFactor) * currentAverageSpeed;
        }

        static bool ShouldShowTransferSpeed(TimeSpan timeSinceStart)
        {
            return timeSinceStart.TotalSeconds >= TIME_TO_WAIT_BEFORE_SHOWING_SPEED;
        }

        static bool ShouldRefreshTransferString(TimeSpan timeSincePeriodStart)
        {
            return timeSincePeriodStart.TotalSeconds > REFRESH_TIME;
        }

        /// <summary>
        /// 8 bits per byte and 1024 per kilo step convert bytes to megabits. The 7 s wait and 1 s
        /// refresh thresholds are in seconds.
        /// </summary>
        const long BYTES_TO_BITS = 8;
        const float BYTES_IN_KILOBYTE = 1024f;
        const double MILISECONDS_IN_SECOND = 1000;
        const double TIME_TO_WAIT_BEFORE_SHOWING_SPEED = 7;
        const double REFRESH_TIME = 1;
    }
}
