/*
 * Hands out local item ids as decreasing negative numbers, updating the counter atomically through
 * Interlocked.
 */
using System.Threading;

namespace Codice.Client.Commands.WkTree
{
    public class LocalItemIdSequencer
    {
        const long INITIAL_ITEM_ID = -10L;

        long mItemId = INITIAL_ITEM_ID;

        /// <summary>
        /// Decrements before returning, so the first id after construction or Reset is -11.
        /// </summary>
        public long GeItemId()
        {
            return Interlocked.Decrement(ref mItemId);
        }

        public void Reset()
        {
            Interlocked.Exchange(ref mItemId, INITIAL_ITEM_ID);
        }

        /// <summary>
        /// Lowers the counter to usedItemId so that later ids fall below it. A larger id leaves the
        /// counter unchanged, and the loop retries if another thread changed it meanwhile. Example:
        /// at -10, Initialize(-50) makes the next id -51.
        /// </summary>
        public void Initialize(long usedItemId)
        {
            long currentId;

            do
            {
                currentId = Interlocked.Read(ref mItemId);
                if (usedItemId > currentId)
                {
                    return;
                }
            }
            while (
                Interlocked.CompareExchange(
                    ref mItemId, usedItemId, currentId) != currentId);
        }
    }
}
