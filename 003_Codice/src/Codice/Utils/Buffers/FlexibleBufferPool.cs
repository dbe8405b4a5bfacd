/*
 * Hands out byte arrays from a set of per-size pools whose sizes are powers of two between a
 * minimum and a maximum, each one a SizeBufferPool keyed by its exact size. A request is rounded
 * up to the next power of two (or to the minimum) and routed to that pool, and its wait time comes
 * either from the caller or from that pool's own setting. Sizes above the maximum skip the pools
 * and get a fresh array. BuildPool builds an instance from per-size settings and InitShared
 * publishes it as the process-wide Shared instance. mSyncLock guards the size-to-pool dictionary,
 * which TryIncrementMaxBufferSize can grow later.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.Utils.Buffers
{
    public class FlexibleBufferPool
    {
        #region Builder

        /// <summary>
        /// Instances come only from BuildPool or from the empty fallback in Shared; numPools only
        /// presizes the dictionary, and BuildPool fills it afterwards.
        /// </summary>
        FlexibleBufferPool(
            int minBufferSize,
            int maxBufferSize,
            int numPools)
        {
            mMinBufferSize = minBufferSize;
            mMaxBufferSize = maxBufferSize;
            mPoolsBySize = new Dictionary<int, SizeBufferPool>(numPools);
        }

        #endregion

        #region Properties

        public static FlexibleBufferPool Shared
        {
            get
            {
                // Without InitShared, this fallback has minimum and maximum 0 and no per-size
                // pools, so TakeBuffer returns a new array for any non-negative size and
                // ReturnBuffer keeps nothing.
                if (mShared == null)
                {
                    // We don't require Buffer Pool at the moment, that's why this warning
                    mLog.Warn("There was no initialized buffer pool - You're working without any buffer pool");
                    mShared = new FlexibleBufferPool(0, 0, 0);
                }
                return mShared;
            }
        }

        public int MaxBufferSize
        {
            get { return mMaxBufferSize; }
        }

        #endregion

        /// <summary>
        /// Call it before anything reads Shared, or that first read installs the empty fallback;
        /// streams built earlier keep the pool instance they captured.
        /// </summary>
        public static void InitShared(FlexibleBufferPool bufferPool)
        {
            mShared = bufferPool;
            // NOTE this log is special - we use it in QT for validations
            mLog.Info("Initialized shared buffer pool.");
            foreach (string line in bufferPool.GetConfig())
            {
                mLog.Info(line);
            }
        }

        public static FlexibleBufferPool BuildPool(
            int minBufferSize,
            int maxBufferSize,
            Dictionary<int, int> numBuffersBeforeWaitBySize,
            Dictionary<int, int> waitTimeBySize)
        {
            // A minimum below 8 becomes 8, and other values are rounded up to a power of two; a
            // maximum below the minimum collapses to the minimum, giving a single pool. Example:
            // min 1000 becomes 1024 and max 5000 becomes 8192.
            minBufferSize = minBufferSize < MIN_BUFFER_POOL_SIZE ? MIN_BUFFER_POOL_SIZE : GetBufferSize(minBufferSize);
            maxBufferSize = maxBufferSize < minBufferSize ? minBufferSize : GetBufferSize(maxBufferSize);

            // Counts the power-of-two steps from min to max inclusive: for 1024 and 8192 this is
            // 13 − 10 + 1 = 4 pools, sized 1024, 2048, 4096 and 8192.
            int numPools = (int)(Math.Log(maxBufferSize, 2) - Math.Log(minBufferSize, 2)) + 1;

            // GetBufferSize leaves these already-rounded values unchanged.
            FlexibleBufferPool result = new FlexibleBufferPool(
                GetBufferSize(minBufferSize), GetBufferSize(maxBufferSize), numPools);

            int size = minBufferSize;
            for (int i=0; i<numPools; i++)
            {
                // Each size takes the setting of the nearest configured size at or below it; the
                // result is -1 when none applies, and SizeBufferPool then uses its own defaults.
                int waitTime = GetConfigValueForSize(size, waitTimeBySize);
                int numBuffersBeforeWaitForBuffer = GetConfigValueForSize(size, numBuffersBeforeWaitBySize);

                SizeBufferPool pool = new SizeBufferPool(size, waitTime, numBuffersBeforeWaitForBuffer);
                result.mPoolsBySize.Add(size, pool);

                size *= 2;
            }

            return result;
        }

        /// <summary>
        /// Uses the same rounding as TakeBuffer, so 3000 reads the 4096 pool; 0 means the size is
        /// not served by any pool.
        /// </summary>
        public int GetConfiguredWaitTimeForBuffer(int size)
        {
            // If the pool is not configured for this size we return 0
            if (size > mMaxBufferSize)
            {
                return 0;
            }

            int bufferSize = (size <= mMinBufferSize) ? mMinBufferSize : GetBufferSize(size);

            SizeBufferPool pool;
            if (!TryGetPool(bufferSize, out pool))
            {
                return 0;
            }

            return pool.WaitTimeToCreateANewBuffer;
        }

        public byte[] TakeBufferUsingConfiguredWaitTime(int size)
        {
            // UNCONFIGURED_WAIT_TIME (-2) makes TakeBuffer use the chosen pool's configured wait.
            return TakeBuffer(size, UNCONFIGURED_WAIT_TIME);
        }

        public byte[] TakeBuffer(int size)
        {
            return TakeBufferUsingConfiguredWaitTime(size);
        }

        public byte[] TakeBuffer(int size, int waitTime)
        {
            // An oversized request gets an exact-size array from outside the pools; ReturnBuffer
            // later ignores it because its length exceeds the maximum.
            if (size > mMaxBufferSize)
            {
                mLog.InfoFormat(
                    "Required buffer size {0} is too big to use the pool (max pool size {1})", 
                    size, mMaxBufferSize);
                return new byte[size];
            }

            // With min 1024: size 100 becomes 1024, 3000 becomes 4096 and 4096 stays 4096, so the
            // caller can receive more bytes than it asked for.
            int bufferSize = (size <= mMinBufferSize) ? mMinBufferSize : GetBufferSize(size);

            SizeBufferPool pool;

            // Misses when the instance has no pool for this size, as in the Shared fallback.
            if (!TryGetPool(bufferSize, out pool)) {
                mLog.InfoFormat("Pool for size {0} is not found.", size);

                return new byte[size];
            }

            // -2 => Take default wait from the pool configuration
            // -1 => Wait forever
            //  0 => Don't wait to create a new buffer
            //  n => Wait n
            if (waitTime <= UNCONFIGURED_WAIT_TIME)
                waitTime = pool.WaitTimeToCreateANewBuffer;

            // Reuses a queued buffer if one is free, creates one while under the pool's count or
            // when waitTime is 0, and otherwise waits up to waitTime ms (Monitor.Wait, where -1
            // means forever) before creating one anyway.
            byte[] result = pool.GetBuffer(waitTime);

            return result;
        }

        public void ReturnBuffer(byte[] buffer)
        {
            // Keeps only arrays whose length is exactly a pool size; a 3000-byte array from a
            // bypassed request fails the lookup and is dropped.
            if (buffer == null || buffer.Length > mMaxBufferSize || buffer.Length < mMinBufferSize)
                return;

            SizeBufferPool pool;

            if (!TryGetPool(buffer.Length, out pool))
                return;

            pool.ReturnBuffer(buffer);
        }

        /// <summary>
        /// Returns the length TakeBuffer would hand out for size, or -1 when the request would skip
        /// the pools.
        /// </summary>
        public int CalculateBufferSizeForSize(int size)
        {
            if (size > mMaxBufferSize)
                return -1;

            return (size <= mMinBufferSize) ? mMinBufferSize : GetBufferSize(size);
        }

        public List<SizeBufferPool> GetSizeBufferPoolsForTesting()
        {
            lock (mSyncLock)
            {
                // Copies the values under the lock so the caller can enumerate them while
                // TryIncrementMaxBufferSize adds pools.
                return new List<SizeBufferPool>(mPoolsBySize.Values);
            }
        }

        public SizeBufferPool GetSizeBufferPoolForTesting(int size)
        {
            lock (mSyncLock)
            {
                // Throws KeyNotFoundException unless size is an exact pool size.
                return mPoolsBySize[size];
            }
        }

        public List<string> GetConfig()
        {
            List<SizeBufferPool> pools;

            // Takes a snapshot under the lock, so sorting and formatting run outside it.
            lock (mSyncLock)
            {
                pools = new List<SizeBufferPool>(mPoolsBySize.Values);
            }

            // Dictionary order is not defined, so the rows are sorted by ascending Size.
            pools.Sort(SizeBufferPoolSizeSorter.Default);

            // Capacity covers the five header lines plus one row per pool.
            List<string> res = new List<string>(pools.Count + 5);
            res.Add("BUFFER POOL CONFIG");
            res.Add("Min buffer size: " + Codice.Client.Common.SizeConverter.ConvertToSizeString(mMinBufferSize));
            res.Add("Max buffer size: " + Codice.Client.Common.SizeConverter.ConvertToSizeString(mMaxBufferSize));
            res.Add(string.Format("{0,-20} {1,-28} {2,-28}",
                "Buffer size", "Num buffers before wait", "wait time"));
            res.Add(string.Format("{0,20} {1,28} {2,28}", new string('=', 20), new string('=', 28), new string('=', 28)));

            foreach (SizeBufferPool bufferPool in pools)
            {
                res.Add(string.Format("{0,-20} {1,28} {2,28}",
                    Codice.Client.Common.SizeConverter.ConvertToSizeString(bufferPool.Size),
                    bufferPool.MinBuffersBeforeWait,
                    bufferPool.WaitTimeToCreateANewBuffer));
            }

            return res;
        }

        public List<string> GetStats()
        {
            List<SizeBufferPool> pools;

            lock (mSyncLock)
            {
                pools = new List<SizeBufferPool>(mPoolsBySize.Values);
            }

            pools.Sort(SizeBufferPoolSizeSorter.Default);

            List<string> res = new List<string>(pools.Count + 4);
            res.Add("BUFFER POOL USAGE");
            res.Add(string.Format("{0,-20} {1,-28} {2,-28} {3,-20}",
                "Buffer size", "Num available buffers", "Num created buffers", "Memory used"));
            res.Add(string.Format("{0,20} {1,28} {2,28} {3,20}", new string('=', 20), new string('=', 28),
                new string('=', 28), new string('=', 20)));

            int totalCreatedBuffersForAllPools = 0;
            int totalAvailableBuffersForAllPools = 0;
            long totalMemoryUsedForAllPools = 0;

            foreach (SizeBufferPool bufferPool in pools)
            {
                SizeBufferPool.StatusInfo info = bufferPool.GetStatusInfo();

                // Multiplying as long keeps the product from overflowing int: 64 MB × 40 buffers
                // is already above int.MaxValue.
                long memoryUsed = (long)bufferPool.Size * (long)info.NumCreatedBuffers;

                res.Add(string.Format("{0,-20} {1,28} {2,28} {3,20}",
                    Codice.Client.Common.SizeConverter.ConvertToSizeString(bufferPool.Size),
                    info.NumAvailableBuffers,
                    info.NumCreatedBuffers,
                    Codice.Client.Common.SizeConverter.ConvertToSizeString(memoryUsed)));

                totalCreatedBuffersForAllPools += info.NumCreatedBuffers;
                totalAvailableBuffersForAllPools += info.NumAvailableBuffers;
                totalMemoryUsedForAllPools += memoryUsed;
            }

            res.Add(string.Format("{0,-20} {1,28} {2,28} {3,20}",
                "Total",
                totalAvailableBuffersForAllPools,
                totalCreatedBuffersForAllPools,
                Codice.Client.Common.SizeConverter.ConvertToSizeString(totalMemoryUsedForAllPools)));

            return res;
        }

        /// <summary>
        /// Rounds the request up to a power of two, then adds a pool at each doubling above the
        /// current maximum, copying wait time and buffer count from the current largest pool.
        /// Example: with max 8192, a request of 20000 becomes 32768 and adds pools of 16384 and
        /// 32768.
        /// </summary>
        public bool TryIncrementMaxBufferSize(int maxBufferSize)
        {
            // This is not the usual way to dynamically modify a pool, but we need it in some corner cases.
            // i.e. to allow the client to set a bigger max size to transfer segments (and avoid bypassing
            // the pool), NO MATTER WHAT it is set in the .conf configs

            maxBufferSize = GetBufferSize(maxBufferSize);

            lock (mSyncLock)
            {
                if (maxBufferSize <= mMaxBufferSize)
                    return false;

                SizeBufferPool poolTemplate;
                // Fails when there is no pool at the current maximum, as with the Shared fallback
                // whose maximum is 0.
                if (!mPoolsBySize.TryGetValue(mMaxBufferSize, out poolTemplate))
                    return false;

                int size = mMaxBufferSize * 2;
                while (size <= maxBufferSize)
                {
                    if (!mPoolsBySize.ContainsKey(size))
                        mPoolsBySize.Add(size, new SizeBufferPool(size, poolTemplate.WaitTimeToCreateANewBuffer,
                            poolTemplate.MinBuffersBeforeWait));

                    size = size * 2;
                }

                // Raised only after the new pools are in the dictionary, so a size that passes the
                // maximum check finds its pool.
                mMaxBufferSize = maxBufferSize;

                return true;
            }
        }

        /// <summary>
        /// size must be an exact pool size, because it is not rounded here.
        /// </summary>
        public bool TryIncrementNumBuffersBeforeWait(int size, int numBuffersBeforeWait)
        {
            SizeBufferPool pool;

            lock (mSyncLock)
            {
                // Looks up the pool configured for the given size.
                if (!mPoolsBySize.TryGetValue(size, out pool))
                    return false;
            }

            // MinBuffersBeforeWait can only be incremented, not decremented
            return pool.TryIncrementMinBuffersBeforeWait(numBuffersBeforeWait);
        }

        public void FillBuffersWithZerosForTesting()
        {
            lock (mSyncLock)
            {
                foreach (SizeBufferPool pool in mPoolsBySize.Values)
                {
                    pool.FillBuffersWithZerosForTesting();
                }
            }
        }

        /// <summary>
        /// Every dictionary read takes mSyncLock because TryIncrementMaxBufferSize can add entries
        /// at the same time.
        /// </summary>
        bool TryGetPool(int size, out SizeBufferPool pool)
        {
            lock (mSyncLock)
            {
                return mPoolsBySize.TryGetValue(size, out pool);
            }
        }

        /// <summary>
        /// Halves size until it matches a configured key. With {1024: 5}, size 4096 tries 4096,
        /// then 2048, then 1024 and returns 5. Pool sizes are powers of two, so only power-of-two
        /// keys can match; reaching 0 without a match gives -1.
        /// </summary>
        static int GetConfigValueForSize(int size, Dictionary<int, int> valuesBySize)
        {
            // If no valuesBySize are provided, just return -1
            if (valuesBySize == null || valuesBySize.Count == 0)
                return -1;

            int configValue = -1;

            while (!valuesBySize.TryGetValue(size, out configValue))
            {
                if (size <= 0)
                    return -1;

                size /= 2;
            }

            return configValue;
        }

        /// <summary>
        /// Rounds up to the next power of two by copying the highest set bit of size − 1 into every
        /// lower bit and adding one: 1000 → 999 → 1023 → 1024, while an exact power such as 1024
        /// stays 1024.
        /// </summary>
        static int GetBufferSize(int size)
        {
            // code from this proposal
            // http://codereview.stackexchange.com/questions/20470/round-up-to-next-power-of-2-in-c-sharp
            size--;
            size |= size >> 1;
            size |= size >> 2;
            size |= size >> 4;
            size |= size >> 8;
            size |= size >> 16;
            return ++size;
        }

        const int MIN_BUFFER_POOL_SIZE = 8;
        const int UNCONFIGURED_WAIT_TIME = -2;

        Dictionary<int, SizeBufferPool> mPoolsBySize;
        readonly int mMinBufferSize;
        /// <summary>
        /// Volatile because TakeBuffer and ReturnBuffer read it without mSyncLock while
        /// TryIncrementMaxBufferSize may raise it.
        /// </summary>
        volatile int mMaxBufferSize;

        static volatile FlexibleBufferPool mShared;

        object mSyncLock = new object();

        static ILog mLog = LogManager.GetLogger("BufferPool");
    }
}
