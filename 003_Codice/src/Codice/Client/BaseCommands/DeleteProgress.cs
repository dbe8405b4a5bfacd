/*
 * Progress state for a delete operation that is shared between threads. The deleted count is a
 * volatile field, so readers see the latest written value, while the current item name is read and
 * written under a lock.
 */
namespace Codice.Client.BaseCommands
{
    public class DeleteProgress
    {
        public int DeletedItems
        {
            get { return mDeletedItems; }
            set { mDeletedItems = value; }
        }

        public string CurrentItem
        {
            get
            {
                lock (mLock)
                {
                    return mCurrentItem;
                }
            }
            set
            {
                lock (mLock)
                {
                    mCurrentItem = value;
                }
            }
        }

        object mLock = new object();
        string mCurrentItem;
        volatile int mDeletedItems;
    }
}
