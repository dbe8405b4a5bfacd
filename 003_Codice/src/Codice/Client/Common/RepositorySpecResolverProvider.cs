/*
 * Holds the process-wide IRepositorySpecResolver. It is created lazily as a
 * CachedRepositorySpecResolver over RepositorySpecResolver, unless Set installs another resolver.
 * The Invalidate methods and UpdateRepository act on the cache only when the installed instance is
 * a CachedRepositorySpecResolver, and do nothing otherwise.
 */
namespace Codice.Client.Common
{
  public static class RepositorySpecResolverProvider
  {
    public static IRepositorySpecResolver Get()
    {
      // The fast path reads the field once without a lock. The check is repeated under the lock,
      // so concurrent first calls still create a single instance.
      IRepositorySpecResolver instance = mInstance;

      if (instance != null)
        return instance;

      lock (mSyncLock)
      {
        if (mInstance != null)
          return mInstance;

        mInstance = new CachedRepositorySpecResolver(
            new RepositorySpecResolver());

        return mInstance;
      }
    }

    public static void Set(IRepositorySpecResolver resolver)
    {
      lock (mSyncLock)
      {
        // Setting null makes the next Get build a fresh default cached resolver.
        mInstance = resolver;
      }
    }

    public static void Invalidate()
    {
      lock (mSyncLock)
      {
        CachedRepositorySpecResolver cachedResolver =
          mInstance as CachedRepositorySpecResolver;

        if (cachedResolver == null)
          return;

        cachedResolver.ClearCache();
      }
    }

    public static void InvalidateRepository(Codice.CM.Common.RepositoryInfo repInfo)
    {
      lock (mSyncLock)
      {
        CachedRepositorySpecResolver cachedResolver =
          mInstance as CachedRepositorySpecResolver;

        if (cachedResolver == null)
          return;

        cachedResolver.Remove(repInfo);
      }
    }

    public static void InvalidateRepositoryByServerAndRepId(string server, Codice.CM.Common.RepId repId)
    {
      lock (mSyncLock)
      {
        CachedRepositorySpecResolver cachedResolver =
          mInstance as CachedRepositorySpecResolver;

        if (cachedResolver == null)
          return;

        cachedResolver.RemoveByServerAndRepId(server, repId);
      }
    }

    public static void UpdateRepository(Codice.CM.Common.RepositoryInfo repInfo)
    {
      // Unlike the Invalidate methods, this goes through Get. It therefore creates the default
      // cache if none exists yet, and then seeds it.
      CachedRepositorySpecResolver cachedResolver =
        Get() as CachedRepositorySpecResolver;

      if (cachedResolver == null)
        return;

      cachedResolver.Set(repInfo);
    }

    static object mSyncLock = new object();
    static IRepositorySpecResolver mInstance = null;
  }
}
