/*
 * Makes a unique temporary name next to a revision file in the form path.<32 hex digits>.tmp.
 */
using System;

namespace Codice.CM.PlasticCacheServer
{
    public static class CacheTmpFilePath
    {
        public static string GetForRevision(string revPath)
        {
            return $"{revPath}.{Guid.NewGuid().ToString("N")}{EXTENSION}";
        }

        public const string EXTENSION = ".tmp";
    }
}
