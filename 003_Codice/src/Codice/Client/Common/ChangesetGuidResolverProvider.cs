/*
 * Holds the process-wide changeset GUID resolver, building a cached resolver over the current
 * connection on first use with a double-checked lock. Set replaces it, and setting null makes the
 * next Get build a fresh default.
 */
namespace Codice.Client.Common
{
    public static class ChangesetGuidResolverProvider
    {
        public static IChangesetGuidResolver Get()
        {
            if (mInstance != null)
                return mInstance;

            lock(mSyncLock)
            {
                if (mInstance != null)
                    return mInstance;

                mInstance = new CachedChangesetGuidResolver(
                    new ChangesetGuidResolver(CmConnection.Get()));
                return mInstance;
            }
        }

        public static void Set(IChangesetGuidResolver resolver)
        {
            lock(mSyncLock)
            {
                mInstance = resolver;
            }
        }

        static object mSyncLock = new object();
        static IChangesetGuidResolver mInstance = null;
    }
}
