/*
 * Hands out node ids from one process-wide counter. Next atomically increments it and returns the
 * new value, so the first id after a reset is 1, while ROOT is 0.
 */
using System.Threading;

namespace VcsTray.Vfs.Writable.Tree
{
    internal static class NodeId
    {
        internal const ulong ROOT = 0;

        internal static ulong Next()
        {
            return Interlocked.Increment(ref mId);
        }

        internal static void Init(ulong value)
        {
            ulong current;

            // The counter is only raised, never lowered. The loop retries if another thread
            // changed it between the read and the compare-exchange, and it exits once the counter
            // is already at or above value.
            while ((current = Interlocked.Read(ref mId)) < value)
            {
                ulong previous = Interlocked.CompareExchange(ref mId, value, current);
                if (previous == current)
                    return;
            }
        }

        internal static void ResetForTesting()
        {
            Interlocked.Exchange(ref mId, 0);
        }

        static ulong mId;
    }
}
