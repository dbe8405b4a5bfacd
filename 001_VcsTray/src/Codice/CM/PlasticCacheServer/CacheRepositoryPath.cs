/*
 * Builds a repository's cache folder as base/server/repId, turning ':' into '-' and '@' into '#'
 * in the server name.
 */
using System.IO;

using Codice.CM.Common;

namespace Codice.CM.PlasticCacheServer
{
    public static class CacheRepositoryPath
    {
        public static string Get(string server, RepId repId, string baseDataPath)
        {
            server = server.Replace(':', '-').Replace('@', '#');
            return Path.Combine(Path.Combine(baseDataPath, server), repId.ToString());
        }
    }
}
