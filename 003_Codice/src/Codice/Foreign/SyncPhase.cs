/*
 * One step of a sync's progress. Its counts come either from a SyncPhase.IStatusProvider, read
 * live on each access, or from values set through SetStatus. Once completed, a phase reports
 * Current equal to Total. Mutable fields are read and written under mLock, so updates and reads
 * from different threads see whole values. Name and IsIndeterminate are fixed by the constructor.
 */
namespace Codice.Foreign
{
    public class SyncPhase
    {
        public PhaseIdentifier Name
        {
            get { return mName; }
        }

        public bool IsIndeterminate
        {
            get { return mIndeterminate; }
        }

        public bool IsCompleted
        {
            get { lock (mLock) { return mCompleted; } }
        }

        public bool IsShown
        {
            get { lock (mLock) { return mShown; } }
        }

        public bool IsDataSize
        {
            get { lock (mLock) { return mbIsDataSize; } }
        }

        public long Total
        {
            get
            {
                // A provider, when present, overrides mTotal, so SetStatus does not change Total
                // for such phases.
                if (mStatusProvider != null)
                    return mStatusProvider.GetTotal();

                lock (mLock)
                {
                    return mTotal;
                }
            }
        }

        public long Current
        {
            get
            {
                // Once completed, Current returns Total whatever the counters hold, so a finished
                // phase always shows as full.
                if (mCompleted)
                    return Total;

                if (mStatusProvider != null)
                    return mStatusProvider.GetCurrent();

                lock (mLock)
                {
                    return mCurrentItem;
                }
            }
        }

        public string CurrentItemName
        {
            get { lock (mLock) { return mCurrentItemName; } }
            set { lock (mLock) { mCurrentItemName = value; } }
        }

        /// <summary>
        /// Queried on every read of Total or Current, with no caching.
        /// </summary>
        public interface IStatusProvider
        {
            long GetTotal();
            long GetCurrent();
        }

        /// <summary>
        /// Lowers the total by the discarded count; a total of 10 with 2 discarded becomes 8, and
        /// Current then reports 8 as well.
        /// </summary>
        public void SetAsCompletedWithDiscarded(int nDiscarded)
        {
            lock (mLock)
            {
                mTotal -= nDiscarded;
                mCompleted = true;
            }
        }

        public void SetAsCompleted()
        {
            lock (mLock)
            {
                mCompleted = true;
            }
        }

        public void SetAsShown()
        {
            lock (mLock)
            {
                mShown = true;
            }
        }

        public void SetCurrentStatus(long current)
        {
            SetStatus(current, -1);
        }

        public void SetStatus(long current, long total)
        {
            lock (mLock)
            {
                mCurrentItem = current;

                // -1 means the existing total is kept, which is how SetCurrentStatus updates only
                // the current item.
                if (total == -1)
                    return;

                mTotal = total;
            }
        }

        public SyncPhase(PhaseIdentifier name, bool indeterminate)
        {
            mName = name;
            mIndeterminate = indeterminate;
        }

        public SyncPhase(PhaseIdentifier name, long total) : this(name, false)
        {
            mTotal = total;
        }

        /// <summary>
        /// Phases built on a provider are never indeterminate. bIsDataSize marks counts that are
        /// byte sizes rather than items.
        /// </summary>
        public SyncPhase(
            PhaseIdentifier name, SyncPhase.IStatusProvider statusProvider, bool bIsDataSize)
            : this(name, false)
        {
            mStatusProvider = statusProvider;
            mbIsDataSize = bIsDataSize;
        }

        PhaseIdentifier mName;
        bool mIndeterminate;
        SyncPhase.IStatusProvider mStatusProvider;

        bool mbIsDataSize = false;
        bool mCompleted = false;
        bool mShown = false;
        long mCurrentItem = 0;
        string mCurrentItemName = string.Empty;
        long mTotal = 0;
        object mLock = new object();
    }
}
