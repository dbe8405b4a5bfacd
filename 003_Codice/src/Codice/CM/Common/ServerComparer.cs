/*
 * Decides whether two server strings refer to the same server by comparing their instance ids,
 * cached per server name without regard to case. AreSameServer returns early on equal or empty
 * names, then resolves both ids through GetServerId. GetServerId queries the handler from the
 * subclass's GetInfoHandler under a call context for the server's organization, then restores the
 * previous context. A failed query is cached as Guid.Empty, and an unavailable server makes the
 * comparison false. Cache access goes through a reader-writer lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.CM.Common
{
    public abstract class ServerComparer : IIsSameServer
    {
        public abstract bool IsSameServer(string server);

        protected abstract IInfoHandler GetInfoHandler(string server);

        public bool AreSameServer(string serverA, string serverB)
        {
            if (string.Equals(serverA, serverB, StringComparison.OrdinalIgnoreCase))
                return true;

            // A null or empty name on either side counts as a match, without any lookup.
            if (string.IsNullOrEmpty(serverA))
                return true;

            if (string.IsNullOrEmpty(serverB))
                return true;

            // Both ids are fetched before the availability checks because GetServerId always
            // writes a cache entry, which IsServerAvailable then reads.
            Guid serverAId = GetServerId(serverA);
            Guid serverBId = GetServerId(serverB);

            if (!IsServerAvailable(serverA))
                return false;

            if (!IsServerAvailable(serverB))
                return false;

            // Reached only when both cached ids are non-empty.
            return serverAId.Equals(serverBId);
        }

        public Guid GetServerId(string server)
        {
            object id = GetServerIdFromCache(server);

            // A cached Guid.Empty is returned as is, so an unavailable server is not queried again
            // through this method.
            if (id != null)
                return (Guid)id;

            CmCallContext previousContext = CmCallContext.Current.Get();

            // When no context is current, setting null credentials creates one, so the finally
            // block has a context to restore.
            if (previousContext == null)
            {
                CmCallContext.Current.SetCredentials(null);
                previousContext = CmCallContext.Current.Get();
            }

            try
            {
                // Clones the current context with the organization parsed from the server string,
                // which is empty when there is no '@'. A malformed organization throws here, and
                // the server ends up cached as unavailable.
                CmCallContext.Current.CloneAndSetCallContext(
                    ServerOrganizationParser.GetOrganizationFromServer(server));
                CmCallContext.Current.CleanCurrentTransaction();

                IInfoHandler infoHandler = GetInfoHandler(server);
                id = infoHandler.GetServerInstanceId();
                AddServerToCache(server, id);
                return (Guid)id;
            }
            catch (Exception ex)
            {
                mLog.DebugFormat(
                    "Server {0} is not available, adding it to the cache with Guid.Empty to mark it as unavailable. Error:{1}{2}{3}",
                    server, ex.Message, Environment.NewLine, ex.StackTrace);

                AddServerToCache(server, Guid.Empty);
                return Guid.Empty;
            }
            finally
            {
                // Restores the caller's context whether the query succeeded or failed.
                CmCallContext.Current.Set(previousContext);
            }
        }

        bool IsServerAvailable(string server)
        {
            object id = GetServerIdFromCache(server);

            if (id == null || Guid.Empty.Equals(id))
                return false;

            return true;
        }

        /// <summary>
        /// Public, so callers can seed or overwrite an entry; a later write for the same name
        /// replaces the earlier one.
        /// </summary>
        public void AddServerToCache(string server, object id)
        {
            mLockServersCache.AcquireWriterLock(Timeout.Infinite);
            try
            {
                mServerIdCache[server] = id;
            }
            finally
            {
                mLockServersCache.ReleaseWriterLock();
            }
        }

        protected object GetServerIdFromCache(string server)
        {
            mLockServersCache.AcquireReaderLock(Timeout.Infinite);
            try
            {
                object id;
                if (mServerIdCache.TryGetValue(server, out id))
                    return id;

                return null;
            }
            finally
            {
                mLockServersCache.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Values are boxed Guids. Keys compare ignoring case under the current culture, while
        /// AreSameServer's first test uses an ordinal comparison.
        /// </summary>
        Dictionary<string, object> mServerIdCache =
            new Dictionary<string, object>(StringComparer.CurrentCultureIgnoreCase);

        ReaderWriterLock mLockServersCache = new ReaderWriterLock();

        protected static readonly ILog mLog = LogManager.GetLogger("ServerComparer");
    }
}
