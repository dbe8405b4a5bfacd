/*
 * Process-wide static profiling counters. A caller takes a start value from GetTime, does the
 * work, and passes that start value to UpdateTimer. UpdateTimer adds the elapsed milliseconds to
 * the timer's slot and counts one hit. AddAmount adds to running totals. Updates use Interlocked,
 * so several threads can record into the same slot at once. Disable turns all recording into
 * no-ops, and Reset zeroes every slot.
 */
using System;
using System.Threading;

namespace Codice.Client.BaseCommands
{
    public class StatTimer
    {
        /// <summary>
        /// Each enum value is used directly as an array index. The values must therefore stay
        /// contiguous from 0, and a new timer takes the next number.
        /// </summary>
        public enum KnownTimers : int
        {
            timerSolveSelector = 0,
            timerGetWkContent = 1,
            timerUpdWkInfo = 2,
            timerDownload = 3,
            timerGetObjectData = 4,
            timerGetObjectsData = 5,
            timerWrite = 6,
            timerGetContentForPath = 7,
            timerRenames = 8,
            timerMoves = 9,
            timerSetRevisionData = 10,
            timerObtainLocalCO = 11,
            timerDeleteWkRev = 12,
            timerUpdateWkContent = 13,
            timerCheckDirectoryOnDisk = 14,
            timerNotifyUpdated = 15,
            timerGetWkRevForItem = 16,
            timerSetItemAsDeleted = 17,
            timerGetItemHandler = 18,
            timerFileExists = 19,
            timerDirectoryExists = 20,
            timerBigFile = 21,
            timerSmallFile = 22,
            timerGenMessages = 23,
            timerAdjustFile = 24,
            timerCreateWriteFileStream = 25,
            timerUncompressSmall = 26,
            timerUncompressBig = 27,
            timerWriteBig = 28,
            timerWriteSmall = 29,
            timerReadFile = 30,
            timerCompress = 31,
            timerGetCompressType = 32,
            timerDifferences = 33,
            timerMapping = 34,
            timerNewEntries = 35,
            timerOriginalEntries = 36,
            timerTerminalEntries = 37,
            timerObtainAncestors = 38,
            timerReadFiles = 39,
            timerGetFsNodes = 40,
            timerCalcHash = 41,
            timerSetNonReadOnly = 42,
            timerSetReadOnly = 43,
            timerCheckChanged = 44,
            timerChangedCalcHash = 45,
            timerCheckChanges = 46,
            timerPreservedFile = 47,
            timerPreservedCalcHash = 48,
            timerSetItemFSProtection = 49,
            timerTimeStamp = 50,
            timerUpdateProcess = 51,
            timerUpdateContent = 52,
            timerUpdateFile = 53,
            timerUpdateDir = 54,
            timerFinalUpdActions = 55,
            timerSaveWk = 56,
            timerProcessChange = 57,
            timerGetChangeTypes = 58,
            timerGetIgnoredTypes = 59,
            timerGetCloakedTypes = 60,
            timerGetHiddenTypes = 61,
            timerIsBinaryPath = 62,
            timerIsBinaryTypePredictor = 63,
        };

        public enum KnownAmounts : int
        {
            NumRevisions = 0,
            DownloadedDataSize = 1,
        }

        /// <summary>
        /// The arrays are sized from the count of enum names, so adding a member to an enum
        /// enlarges its arrays automatically.
        /// </summary>
        static readonly int[] mTimers = new int[Enum.GetNames(typeof(KnownTimers)).Length];
        /// <summary>
        /// There is one hit counter per timer, so this array is sized by KnownTimers as well.
        /// </summary>
        static readonly int[] mCounters = new int[Enum.GetNames(typeof(KnownTimers)).Length];
        static readonly long[] mAmounts = new long[Enum.GetNames(typeof(KnownAmounts)).Length];
        /// <summary>
        /// Recording is on by default. The flag is volatile so Enable and Disable take effect
        /// across threads.
        /// </summary>
        static volatile bool mbEnabled = true;

        public static int GetTime()
        {
            if (!mbEnabled)
                return 0;

            // TickCount counts milliseconds and wraps as an int. In the default unchecked context
            // the subtraction still gives the right interval across a wrap: a start of 1000 and a
            // current value of 1250 yields 250.
            return Environment.TickCount;
        }

        public static int GetElapsedTime(int initialTicks)
        {
            if (!mbEnabled)
                return 0;

            return Environment.TickCount - initialTicks;
        }

        /// <summary>
        /// The ticks argument is the start value returned by GetTime, not a duration, because the
        /// elapsed time is computed here.
        /// </summary>
        public static void UpdateTimer(KnownTimers timer, int ticks)
        {
            if (!mbEnabled)
                return;

            int index = (int)timer;

            Interlocked.Add(ref mTimers[index],
                Environment.TickCount - ticks);

            // Time and hit count are updated in two separate atomic steps, so a concurrent reader
            // may see one updated without the other.
            Interlocked.Increment(ref mCounters[index]);
        }

        public static void AddAmount(KnownAmounts amount, long amountValue)
        {
            if (!mbEnabled)
                return;

            Interlocked.Add(ref mAmounts[(int)amount], amountValue);
        }

        /// <summary>
        /// The value is the total milliseconds over all hits. Dividing by GetHitCount gives the
        /// average: 900 ms over 3 hits is 300 ms per hit.
        /// </summary>
        public static int GetTimer(KnownTimers timer)
        {
            return mTimers[(int)timer];
        }

        public static int GetHitCount(KnownTimers timer)
        {
            return mCounters[(int)timer];
        }

        public static long GetAmount(KnownAmounts amount)
        {
            return mAmounts[(int)amount];
        }

        /// <summary>
        /// Reset runs even while recording is disabled. Each slot is zeroed atomically, but not all
        /// slots at the same instant.
        /// </summary>
        public static void Reset()
        {
            foreach (KnownTimers timer in Enum.GetValues(typeof(KnownTimers)))
            {
                int index = (int)timer;

                Interlocked.Exchange(ref mTimers[index], 0);
                Interlocked.Exchange(ref mCounters[index], 0);
            }

            foreach (KnownAmounts amount in Enum.GetValues(typeof(KnownAmounts)))
                Interlocked.Exchange(ref mAmounts[(int)amount], 0);
        }

        public static void Enable()
        {
            mbEnabled = true;
        }

        public static void Disable()
        {
            mbEnabled = false;
        }
    }
}
