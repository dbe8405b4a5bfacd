/*
 * Reference-counts a file index and its prediction engine so the engine is disposed only when the
 * last holder releases it. The creator holds the first reference.
 */
using System.Threading;

namespace VcsTray.Vfs.Ml
{
    internal sealed class EngineSnapshot
    {
        internal readonly FileIndex FileIndex;
        internal readonly FilePredictionEngine Engine;

        int mRefCount;

        internal EngineSnapshot(FileIndex fileIndex, FilePredictionEngine engine)
        {
            FileIndex = fileIndex;
            Engine = engine;
            mRefCount = 1;
        }

        /// <summary>
        /// Succeeds only while the count is above zero; once the count has reached zero the
        /// snapshot can't be revived. The compare-exchange retries if another thread changed the
        /// count in between.
        /// </summary>
        internal bool TryAcquire()
        {
            int count;
            while ((count = Volatile.Read(ref mRefCount)) != 0)
            {
                if (Interlocked.CompareExchange(ref mRefCount, count + 1, count) == count)
                    return true;
            }

            return false;
        }

        internal void Release()
        {
            if (Interlocked.Decrement(ref mRefCount) == 0)
                Engine.Dispose();
        }
    }
}
