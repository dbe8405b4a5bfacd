/*
 * Fetches revision content and directory children from the server, trying a configured cache
 * server first. GetRevisionData fetches one segment of a revision, and GetRevisionsData fetches
 * several revisions in one packet. Both record timing and try the cache server when it is enabled,
 * falling back to the StandardDataPacketDownloader. A cache error disables the cache server in the
 * client config for later calls. Cache handlers are created on demand, one per server, in a static
 * dictionary shared by all callers.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Download;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public class RevisionDataHandler
    {
        /// <summary>
        /// Goes straight to the item handler, with no cache lookup and no timing.
        /// </summary>
        public static ChildItem[] GetDirectoryRevisionData(
            IItemHandler itemHandler,
            RepId repId,
            long revId)
        {
            return itemHandler.GetRevisionChildren(repId, revId);
        }

        internal static DataPacket GetRevisionData(
            string server,
            RepId repId,
            long revId,
            ulong segment,
            StandardDataPacketDownloader packetDownloader)
        {
            // The timer covers the whole fetch, including a cache attempt and any fallback.
            int timer = Environment.TickCount;

            DataPacket packet = GetFileData(
                server, repId, revId, segment, packetDownloader);

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerGetObjectData, timer);

            // For a null packet the time is still recorded, but no downloaded size is added.
            if (packet == null)
                return null;

            StatTimer.AddAmount(
                StatTimer.KnownAmounts.DownloadedDataSize, (int)packet.GetSize());

            return packet;
        }

        internal static DataPacket GetRevisionsData(
            string server,
            RepId repId,
            long[] revIds,
            StandardDataPacketDownloader packetDownloader)
        {
            // Unlike the single-segment path, no downloaded size is recorded here.
            var timer = StatTimer.GetTime();

            DataPacket packet = GetFilesData(
                server, repId, revIds, packetDownloader);

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerGetObjectsData, timer);

            return packet;
        }

        static DataPacket GetFileData(
            string server,
            RepId repId,
            long revId,
            ulong segment,
            StandardDataPacketDownloader packetDownloader)
        {
            if (ClientConfig.Get().IsCacheServerDisabled())
                return packetDownloader.GetSegmentData(revId, segment);

            string cacheServer = ClientConfig.Get().GetCacheServer();

            // The single revision and segment are wrapped in one-element arrays so they can use
            // the batch cache request.
            long[] revIds = new long[] { revId };
            ulong[] segments = new ulong[] { segment };

            DataPacket packetFromCache;
            if (TryGetFilesDataFromCachedServer(
                server, repId, revIds, segments, cacheServer,
                packetDownloader,
                out packetFromCache))
            {
                // A packet from the cache gets the downloader's decryptor attached; a packet from
                // the downloader is returned as it is.
                packetFromCache.SetCryptoInfo(packetDownloader.GetDecryptor(), null);
                return packetFromCache;
            }

            return packetDownloader.GetSegmentData(revId, segment);
        }

        static DataPacket GetFilesData(
            string server,
            RepId repId,
            long[] revIds,
            StandardDataPacketDownloader packetDownloader)
        {
            if (ClientConfig.Get().IsCacheServerDisabled())
                return packetDownloader.GetSmallFilesData(revIds);

            string cacheServer = ClientConfig.Get().GetCacheServer();

            // Every revision in the batch requests segment 0.
            ulong[] segments = ArrayBuilder.BuildArray(revIds.Length, (ulong)0);

            DataPacket packetFromCache;
            if (TryGetFilesDataFromCachedServer(
                    server, repId, revIds, segments, cacheServer,
                    packetDownloader,
                    out packetFromCache))
            {
                packetFromCache.SetCryptoInfo(packetDownloader.GetDecryptor(), null);
                return packetFromCache;
            }

            return packetDownloader.GetSmallFilesData(revIds);
        }

        static bool TryGetFilesDataFromCachedServer(
            string server,
            RepId repId,
            long[] revIds,
            ulong[] segments,
            string cacheServer,
            StandardDataPacketDownloader packetDownloader,
            out DataPacket packet)
        {
            // With no cache server name, the call fails fast and the dictionary is never created.
            if (string.IsNullOrEmpty(cacheServer))
            {
                packet = null;
                return false;
            }

            InitializeCacheDictionary(cacheServer);

            try
            {
                ICacheHandler cacheHandler = mCacheDictionary.GetCacheServer(server);

                // Every requested entry is asked for as enData, one per revision id.
                EnumDataType[] dataTypes = ArrayBuilder.
                    BuildArray(revIds.Length, EnumDataType.enData);

                packet = cacheHandler.GetObjectsData(server, repId, revIds, dataTypes, segments);

                if (packet != null)
                {
                    return true;
                }

                // A null packet only logs at debug level and falls back, leaving the cache server
                // enabled, unlike the exception path.
                mLog.DebugFormat("The Proxy Server didn't return a valid DataPacket. " +
                    "Check your license type. You need an Enterprise Edition to use a Proxy Server.");

                return false;
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("There was an error accessing the cache server {0}. {1}",
                    cacheServer, ex.Message);
                mLog.WarnFormat("Disabling cache server {0}.", cacheServer);
                // Disabling the cache server in the config makes later fetches go straight to the
                // downloader, and the call context is reset to the default user.
                ClientConfig.Get().DisableCacheServer();

                CmConnection.Get().InitCallContextWithDefaultUser();

                packet = null;
                return false;
            }
        }

        /// <summary>
        /// The dictionary is built once under the lock, using the first cache server name seen;
        /// later names do not change it.
        /// </summary>
        static void InitializeCacheDictionary(string cacheServer)
        {
            lock (mCacheHandlerLock)
            {
                if (mCacheDictionary != null)
                    return;

                mCacheDictionary = new CacheDictionary(cacheServer);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("RevisionDataHandler");

        static object mCacheHandlerLock = new object();
        static CacheDictionary mCacheDictionary;

        /// <summary>
        /// Maps each server name to its cache handler, creating a handler through CmConnection on
        /// the first request and reusing it afterwards, all under mLock.
        /// </summary>
        class CacheDictionary
        {
            internal CacheDictionary(string cacheServer)
            {
                mCacheServer = cacheServer;
                mCache = new Dictionary<string, ICacheHandler>();
            }

            internal ICacheHandler GetCacheServer(string authServer)
            {
                lock (mLock)
                {
                    ICacheHandler result;
                    if (mCache.TryGetValue(authServer, out result))
                        return result;

                    result = CmConnection.Get().GetCacheHandler(mCacheServer, authServer);
                    mCache[authServer] = result;
                    return result;
                }
            }

            internal object mLock = new object();

            string mCacheServer;
            Dictionary<string, ICacheHandler> mCache;
        }
    }
}
