using System;

namespace Codice.Client.BaseCommands.Merge.FsLock
{
    /// <summary>
    /// A guid as 22 characters that are safe in a file name (URL-safe Base64 without padding).
    /// </summary>
    internal static class ShortGuid
    {
        internal static string Get(Guid guid)
        {
            return Convert.ToBase64String(guid.ToByteArray())
                .Replace('/', '_')
                .Replace('+', '-')
                .TrimEnd('=');
        }
    }
}
