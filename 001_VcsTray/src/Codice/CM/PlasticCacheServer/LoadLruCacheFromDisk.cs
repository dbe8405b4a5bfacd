/*
 * Loads the saved index file into the given index on a thread-pool task and returns without
 * waiting. The caller gets no signal when loading finishes, and failures are only logged.
 */
using System;
using System.Threading.Tasks;

namespace Codice.CM.PlasticCacheServer
{
    internal static class LoadLruCacheFromDisk
    {
        internal static void Run(string lruPath, ProxyLeastRecentlyUsed lru)
        {
            Task.Run(() =>
                {
                    try
                    {
                        StoreProxyLeastRecentlyUsed.FromDisk(lruPath, lru);
                    }
                    catch (Exception ex)
                    {
                        LogWrapper.LogManager.GetLogger("Proxy").ErrorFormat(
                            "Error loading Lru from disk: {0}", ex.Message);
                    }
                });
        }
    }
}
