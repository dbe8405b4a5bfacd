/*
 * Keeps rolling per-minute and per-hour statistics of server method calls: how many ran, how long
 * they spent processing and how long on the network. Add is called with each call's figures and
 * feeds them into several Track instances. Some tracks group calls into four categories; others
 * keep one row per method, but only for methods found in an index built from the PlasticMethods
 * enum. Each Track is a ring of 60 time slots plus a running total per row, shifted forward lazily
 * whenever it is written or read with a new time, so readers must pass the current UTC time too.
 * GetLastHourData, GetCurrentData and GetMethodList turn those totals into snapshot objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.Server
{
    public class MonitorStats
    {
        /// <summary>
        /// Immutable last-hour summary built by GetLastHourData; the Request pair covers every
        /// call, finished and running, while each other pair covers only its own category. Average
        /// times are milliseconds rounded to the nearest whole number.
        /// </summary>
        public class Data
        {
            public readonly long RequestAvgTime;
            public readonly int RequestCalls;

            public readonly long GetDataAvgTime;
            public readonly int GetDataCalls;

            public readonly long InsertDataAvgTime;
            public readonly int InsertDataCalls;

            public readonly long LoadTreeAvgTime;
            public readonly int LoadTreeCalls;

            /// <summary>
            /// Total milliseconds of all calls divided by 3,600,000, so 1,800,000 ms gives 0.5; the
            /// value can exceed 1.
            /// </summary>
            public readonly double LoadIndex;

            public Data(
                long requestAvgTime, int requestCalls,
                long getDataAvgTime, int getDataCalls,
                long insertDataAvgTime, int insertDataCalls,
                long loadTreeAvgTime, int loadTreeCalls,
                double loadIndex)
            {
                RequestAvgTime = requestAvgTime;
                RequestCalls = requestCalls;

                GetDataAvgTime = getDataAvgTime;
                GetDataCalls = getDataCalls;

                InsertDataAvgTime = insertDataAvgTime;
                InsertDataCalls = insertDataCalls;

                LoadTreeAvgTime = loadTreeAvgTime;
                LoadTreeCalls = loadTreeCalls;

                LoadIndex = loadIndex;
            }
        }

        /// <summary>
        /// Totals summed over all four categories for the trailing minute and hour; times are in
        /// milliseconds.
        /// </summary>
        public class CurrentData
        {
            public int LastHourRequestCount;
            public int LastMinuteRequestCount;

            public int LastHourProcTime;
            public int LastMinuteProcTime;

            public int LastHourNetworkTime;
            public int LastMinuteNetworkTime;
        }

        public class MethodList
        {
            public List<MethodInfo> Items;
        }

        /// <summary>
        /// Per-method row built by GetMethodList; each average stays 0 when its matching request
        /// count is 0.
        /// </summary>
        public class MethodInfo
        {
            public PlasticMethods MethodName;

            public int LastHourRequestCount;
            public int LastMinRequestCount;

            public int LastHourProcessTimeMsec;
            public int LastMinProcessTimeMsec;

            public double LastHourProcAvg;
            public double LastMinProcAvg;
        }

        /// <summary>
        /// The per-method tracks need one row per indexed PlasticMethods value, so they are built
        /// here after the index, unlike the category tracks initialised at their declarations;
        /// minute tracks use 60 one-second slots, hour tracks 60 one-minute slots.
        /// </summary>
        public MonitorStats()
        {
            mPlasticMethodsIndex = GetPlasticMethodsIndex();

            mLastMinuteCallsPerMethod = new Track(
                mPlasticMethodsIndex.Count, 60, SameSecond, SecondsBetween);
            mLastMinuteProcTimePerMethod = new Track(
                mPlasticMethodsIndex.Count, 60, SameSecond, SecondsBetween);

            mLastHourCallsPerMethod = new Track(
                mPlasticMethodsIndex.Count, 60, SameMinute, MinutesBetween);
            mLastHourProcTimePerMethod = new Track(
                mPlasticMethodsIndex.Count, 60, SameMinute, MinutesBetween);
        }

        /// <summary>
        /// utcNow decides which time slot the amounts land in, so it has to be UTC; network time
        /// goes only to the category tracks.
        /// </summary>
        public void Add(PlasticMethodCall methodCall,
            int procTimeMsec, int networkTimeMsec, DateTime utcNow)
        {
            CallType callType = GetCallType(methodCall.Name);
            int callTypeIdx = (int)callType;

            mLastMinuteCalls.Operation(utcNow, callTypeIdx, 1);
            mLastMinuteProcTime.Operation(utcNow, callTypeIdx, procTimeMsec);
            mLastHourCalls.Operation(utcNow, callTypeIdx, 1);
            mLastHourProcTime.Operation(utcNow, callTypeIdx, procTimeMsec);

            mLastMinuteNetworkTime.Operation(utcNow, callTypeIdx, networkTimeMsec);
            mLastHourNetworkTime.Operation(utcNow, callTypeIdx, networkTimeMsec);

            // A name absent from the index still counts in the category totals but gets no
            // per-method row.
            if (!mPlasticMethodsIndex.TryGetValue(methodCall.Name, out int methodIndex))
                return;

            mLastMinuteCallsPerMethod.Operation(utcNow, methodIndex, 1);
            mLastMinuteProcTimePerMethod.Operation(utcNow, methodIndex, procTimeMsec);
            mLastHourCallsPerMethod.Operation(utcNow, methodIndex, 1);
            mLastHourProcTimePerMethod.Operation(utcNow, methodIndex, procTimeMsec);
        }

        /// <summary>
        /// Adds calls still running to the finished ones, charging each its elapsed time up to
        /// utcNow, then folds every category into the Other counters so the request figures cover
        /// all calls. Example: 2 finished GetData calls totalling 300 ms plus one running for 100
        /// ms give GetDataCalls 3 and GetDataAvgTime 133.
        /// </summary>
        public Data GetLastHourData(
            List<PlasticMethodCall> runningMethodCalls, DateTime utcNow)
        {
            int[] nCallsPerType = mLastHourCalls.GetTotals(utcNow);
            int[] nProcTimesPerType = mLastHourProcTime.GetTotals(utcNow);

            int getDataCalls = nCallsPerType[(int)CallType.GetData];
            long getDataTime = nProcTimesPerType[(int)CallType.GetData];
            int insertDataCalls = nCallsPerType[(int)CallType.InsertData];
            long insertDataTime = nProcTimesPerType[(int)CallType.InsertData];
            int loadTreeCalls = nCallsPerType[(int)CallType.LoadTree];
            long loadTreeTime = nProcTimesPerType[(int)CallType.LoadTree];
            int otherCalls = nCallsPerType[(int)CallType.Other];
            long otherTime = nProcTimesPerType[(int)CallType.Other];

            // Running calls are classified with the same checks as GetCallType, in the same order,
            // so each lands in exactly one category.
            foreach (PlasticMethodCall methodCall in runningMethodCalls)
            {
                if (IsGetDataCall(methodCall.Name))
                {
                    getDataTime += GetTime(methodCall, utcNow);
                    getDataCalls++;
                    continue;
                }

                if (IsInsertDataCall(methodCall.Name))
                {
                    insertDataTime += GetTime(methodCall, utcNow);
                    insertDataCalls++;
                    continue;
                }

                if (IsLoadTreeCall(methodCall.Name))
                {
                    loadTreeTime += GetTime(methodCall, utcNow);
                    loadTreeCalls++;
                    continue;
                }

                otherTime += GetTime(methodCall, utcNow);
                otherCalls++;
            }

            // From here otherTime and otherCalls mean all calls, not only uncategorised ones; the
            // category values are left as they were.
            otherTime += getDataTime + insertDataTime + loadTreeTime;
            otherCalls += getDataCalls + insertDataCalls + loadTreeCalls;

            return new Data(
                GetAvgTime(otherTime, otherCalls),
                otherCalls,
                GetAvgTime(getDataTime, getDataCalls),
                getDataCalls,
                GetAvgTime(insertDataTime, insertDataCalls),
                insertDataCalls,
                GetAvgTime(loadTreeTime, loadTreeCalls),
                loadTreeCalls,
                otherTime / (double)MillisecondsInAnHour);
        }

        /// <summary>
        /// GetTotal sums every category row, so each figure covers all calls.
        /// </summary>
        public CurrentData GetCurrentData(DateTime utcNow)
        {
            CurrentData result = new CurrentData();

            result.LastHourRequestCount = mLastHourCalls.GetTotal(utcNow);
            result.LastMinuteRequestCount = mLastMinuteCalls.GetTotal(utcNow);

            result.LastHourProcTime = mLastHourProcTime.GetTotal(utcNow);
            result.LastMinuteProcTime = mLastMinuteProcTime.GetTotal(utcNow);

            result.LastHourNetworkTime = mLastHourNetworkTime.GetTotal(utcNow);
            result.LastMinuteNetworkTime = mLastMinuteNetworkTime.GetTotal(utcNow);

            return result;
        }

        /// <summary>
        /// Row i of the per-method tracks is the position a method got in GetPlasticMethodsIndex;
        /// all four arrays have the same length because all four tracks were built with the index's
        /// count.
        /// </summary>
        public MethodList GetMethodList(DateTime utcNow)
        {
            int[] nHourCalls = mLastHourCallsPerMethod.GetTotals(utcNow);
            int[] nMinCalls = mLastMinuteCallsPerMethod.GetTotals(utcNow);

            int[] nHourProcTimes = mLastHourProcTimePerMethod.GetTotals(utcNow);
            int[] nMinProcTimes = mLastMinuteProcTimePerMethod.GetTotals(utcNow);

            MethodList methodList = new MethodList();
            methodList.Items = new List<MethodInfo>(nHourCalls.Length);

            for (int i = 0; i < nHourCalls.Length; i++)
            {
                // The row index is cast to PlasticMethods, and rows whose cast value isn't a
                // defined member are skipped.
                if (!Enum.IsDefined(
                        typeof(PlasticMethods), (PlasticMethods)((ushort)i)))
                    continue;

                MethodInfo methodInfo = new MethodInfo();
                methodInfo.MethodName = (PlasticMethods)((ushort)i);
                methodInfo.LastHourRequestCount = nHourCalls[i];
                methodInfo.LastMinRequestCount = nMinCalls[i];
                methodInfo.LastHourProcessTimeMsec = nHourProcTimes[i];
                methodInfo.LastMinProcessTimeMsec = nMinProcTimes[i];

                // Divides only when the count is positive; e.g. 5 calls and 1,250 ms give an
                // average of 250.0.
                if (methodInfo.LastHourRequestCount > 0)
                    methodInfo.LastHourProcAvg = (double)
                        methodInfo.LastHourProcessTimeMsec / methodInfo.LastHourRequestCount;

                if (methodInfo.LastMinRequestCount > 0)
                    methodInfo.LastMinProcAvg = (double)
                        methodInfo.LastMinProcessTimeMsec / methodInfo.LastMinRequestCount;

                methodList.Items.Add(methodInfo);
            }

            return methodList;
        }

        /// <summary>
        /// The checks run GetData, InsertData, LoadTree in that order and the first match wins; a
        /// name matching none is Other.
        /// </summary>
        CallType GetCallType(PlasticMethods methodCallName)
        {
            if (IsGetDataCall(methodCallName))
                return CallType.GetData;

            if (IsInsertDataCall(methodCallName))
                return CallType.InsertData;

            if (IsLoadTreeCall(methodCallName))
                return CallType.LoadTree;

            return CallType.Other;
        }

        static bool IsGetDataCall(PlasticMethods methodCallName)
        {
            return
                methodCallName == PlasticMethods.GetObjectData ||
                methodCallName == PlasticMethods.GetObjectsData;
        }

        static bool IsInsertDataCall(PlasticMethods methodCallName)
        {
            return
                methodCallName == PlasticMethods.SetObjectData ||
                methodCallName == PlasticMethods.SetObjectsData ||
                methodCallName == PlasticMethods.ReplicationSetObjectData;
        }

        static bool IsLoadTreeCall(PlasticMethods methodCallName)
        {
            return
                methodCallName == PlasticMethods.GetChangesetTree ||
                methodCallName == PlasticMethods.GetChangesetCloakedTree ||
                methodCallName == PlasticMethods.GetChangesetTreeForRevision ||
                methodCallName == PlasticMethods.GetChangesetTreeForRevisionByRevSpec ||
                methodCallName == PlasticMethods.GetChangesetCloakedTreeForRevisionByRevSpec ||
                methodCallName == PlasticMethods.GetPartialChangesetTree ||
                methodCallName == PlasticMethods.GetChangesetTreeForVirtualRevision;
        }

        /// <summary>
        /// Elapsed time of a running call up to endDateUtc, with fractional milliseconds dropped by
        /// the int cast.
        /// </summary>
        static int GetTime(PlasticMethodCall methodCall, DateTime endDateUtc)
        {
            return (int)methodCall.GetTime(endDateUtc).TotalMilliseconds;
        }

        /// <summary>
        /// With no calls the total is returned unchanged; otherwise e.g. 1,000 ms over 3 calls
        /// gives 333.
        /// </summary>
        static long GetAvgTime(long totalTime, long callsCount)
        {
            if (callsCount == 0)
                return totalTime;

            return (long)Math.Round(totalTime / (double)callsCount);
        }

        /// <summary>
        /// Compares calendar fields down to the second, so 10:00:00.001 and 10:00:00.999 match
        /// while 10:00:00.999 and 10:00:01.000 don't.
        /// </summary>
        static bool SameSecond(DateTime one, DateTime two)
        {
            return one.Year == two.Year
                && one.Month == two.Month
                && one.Day == two.Day
                && one.Hour == two.Hour
                && one.Minute == two.Minute
                && one.Second == two.Second;
        }

        static int SecondsBetween(DateTime one, DateTime two)
        {
            // Counts wall-clock second boundaries crossed, so two times in adjacent seconds count
            // as 1 unit however close together they are.
            return (int)(two.Ticks / TimeSpan.TicksPerSecond - one.Ticks / TimeSpan.TicksPerSecond);
        }

        /// <summary>
        /// Same as SameSecond but stops at the minute, so any two times within one clock minute
        /// match.
        /// </summary>
        static bool SameMinute(DateTime one, DateTime two)
        {
            return one.Year == two.Year
                && one.Month == two.Month
                && one.Day == two.Day
                && one.Hour == two.Hour
                && one.Minute == two.Minute;
        }

        /// <summary>
        /// Counts minute boundaries crossed, like SecondsBetween: 10:00:59 to 10:01:00 is 1, while
        /// 10:00:00 to 10:00:59 is 0.
        /// </summary>
        static int MinutesBetween(DateTime one, DateTime two)
        {
            return (int)(two.Ticks / TimeSpan.TicksPerMinute - one.Ticks / TimeSpan.TicksPerMinute);
        }

        /// <summary>
        /// Assigns rows 0, 1, 2 and so on in the order Enum.GetValues returns the members, which is
        /// sorted by value.
        /// </summary>
        static Dictionary<PlasticMethods, int> GetPlasticMethodsIndex()
        {
            Array methods = Enum.GetValues(typeof(PlasticMethods));
            var result = new Dictionary<PlasticMethods, int>(methods.Length);

            foreach (PlasticMethods method in methods)
                result[method] = result.Count;

            return result;
        }

        /// <summary>
        /// Row indexes for the category tracks; Other has to stay last because those tracks size
        /// their rows as (int)Other + 1.
        /// </summary>
        enum CallType
        {
            GetData,
            InsertData,
            LoadTree,
            Other
        }

        /// <summary>
        /// Sliding-window counter: a rows-by-timeColumns grid where mColumn is the current time
        /// slot and mTotals[row] holds that row's sum across the window. Every public member takes
        /// the lock and first calls ChangeToDifferentTime, so time only advances when the track is
        /// used.
        /// </summary>
        public class Track
        {
            public Track(
                int dimensions, int timeColumns,
                Func<DateTime, DateTime, bool> areSameTimeFunc,
                Func<DateTime, DateTime, int> unitsBetweenFunc)
            {
                mTrack = new int[dimensions, timeColumns];
                mTotals = new int[dimensions];
                mAreSameTimeFunc = areSameTimeFunc;
                mUnitsBetweenFunc = unitsBetweenFunc;
            }

            /// <summary>
            /// operation is the row index and must lie within the dimensions passed to the
            /// constructor.
            /// </summary>
            public void Operation(DateTime utcNow, int operation, int amount)
            {
                lock (mLock)
                {
                    ChangeToDifferentTime(utcNow);

                    mTrack[operation, mColumn] += amount;
                    mTotals[operation] += amount;
                }
            }

            /// <summary>
            /// Returns a copy so callers can read the totals without holding the lock.
            /// </summary>
            internal int[] GetTotals(DateTime utcNow)
            {
                lock (mLock)
                {
                    ChangeToDifferentTime(utcNow);

                    int[] result = new int[mTotals.Length];
                    Array.Copy(mTotals, result, mTotals.Length);
                    return result;
                }
            }

            public int GetTotal(DateTime utcNow)
            {
                lock (mLock)
                {
                    ChangeToDifferentTime(utcNow);

                    int result = 0;
                    for (int i = 0; i < mTotals.Length; i++)
                        result += mTotals[i];

                    return result;
                }
            }

            /// <summary>
            /// Moves the window to utcNow. The first call only records the time. Otherwise one slot
            /// is advanced per unit crossed, and once the ring has wrapped each slot entered is
            /// subtracted from the totals and zeroed before reuse. Example with 60 one-second
            /// slots: going from 10:00:05 to 10:00:08 advances three slots. An earlier utcNow gives
            /// a negative count, which advances nothing but still replaces mPrevTime.
            /// </summary>
            void ChangeToDifferentTime(DateTime utcNow)
            {
                if (mPrevTime == DateTime.MinValue)
                {
                    mPrevTime = utcNow;
                    return;
                }

                if (mAreSameTimeFunc(mPrevTime, utcNow))
                    return;

                int unitsBetween = mUnitsBetweenFunc(mPrevTime, utcNow);
                mPrevTime = utcNow;

                // A gap longer than the whole window clears everything. Every column is zeroed so
                // later advances never subtract stale slot values.
                if (unitsBetween > mTrack.GetLength(1))
                {
                    mColumn = 0;
                    for (int i = 0; i < mTrack.GetLength(0); i++)
                    {
                        mTotals[i] = 0;
                        for (int c = 0; c < mTrack.GetLength(1); c++)
                            mTrack[i, c] = 0;
                    }
                    return;
                }

                for (int i = 0; i < unitsBetween; i++)
                {
                    mColumn++;

                    // Wrapping past the last slot marks the ring full; before that, the slots
                    // ahead of mColumn still hold zeros and need no subtraction.
                    if (mColumn == mTrack.GetLength(1))
                    {
                        mbFull = true;
                        mColumn = 0;
                    }

                    if (mbFull)
                    {
                        for (int j = 0; j < mTrack.GetLength(0); j++)
                        {
                            mTotals[j] -= mTrack[j, mColumn];
                            // Clamped so a total never goes below zero.
                            if (mTotals[j] < 0)
                                mTotals[j] = 0;
                            mTrack[j, mColumn] = 0;
                        }
                    }
                }
            }

            /// <summary>
            /// DateTime.MinValue marks a track that has never been used.
            /// </summary>
            DateTime mPrevTime = DateTime.MinValue;
            int mColumn = 0;
            bool mbFull = false;

            readonly int[,] mTrack;
            readonly int[] mTotals;
            readonly Func<DateTime, DateTime, bool> mAreSameTimeFunc;
            readonly Func<DateTime, DateTime, int> mUnitsBetweenFunc;
            readonly object mLock = new object();
        }

        /// <summary>
        /// Divisor for LoadIndex.
        /// </summary>
        const int MillisecondsInAnHour = 3600000;

        /// <summary>
        /// Category tracks, one row per CallType; the minute ones have 60 one-second slots, the
        /// hour ones 60 one-minute slots.
        /// </summary>
        readonly Track mLastMinuteCalls = new Track(
            (int)CallType.Other + 1, 60, SameSecond, SecondsBetween);
        readonly Track mLastMinuteProcTime = new Track(
            (int)CallType.Other + 1, 60, SameSecond, SecondsBetween);
        readonly Track mLastMinuteNetworkTime = new Track(
            (int)CallType.Other + 1, 60, SameSecond, SecondsBetween);

        readonly Track mLastHourCalls = new Track(
            (int)CallType.Other + 1, 60, SameMinute, MinutesBetween);
        readonly Track mLastHourProcTime = new Track(
            (int)CallType.Other + 1, 60, SameMinute, MinutesBetween);
        readonly Track mLastHourNetworkTime = new Track(
            (int)CallType.Other + 1, 60, SameMinute, MinutesBetween);

        readonly Track mLastMinuteCallsPerMethod;
        readonly Track mLastMinuteProcTimePerMethod;
        readonly Track mLastHourCallsPerMethod;
        readonly Track mLastHourProcTimePerMethod;

        /// <summary>
        /// Maps each PlasticMethods value to its row in the per-method tracks.
        /// </summary>
        readonly Dictionary<PlasticMethods, int> mPlasticMethodsIndex;
    }
}
