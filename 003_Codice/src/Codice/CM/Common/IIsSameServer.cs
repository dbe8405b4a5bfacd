using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Resolves if the provided server address is the same as current used server
    /// </summary>
    public interface IIsSameServer
    {
        /// <summary>
        /// Maps a server address to its server id.
        /// </summary>
        Guid GetServerId(string server);

        /// <summary>
        /// Resolves if the provided server address is the same as current used server
        /// </summary>
        bool IsSameServer(string server);

        /// <summary>
        /// Compares two addresses with each other, whatever server is currently in use.
        /// </summary>
        bool AreSameServer(string serverA, string serverB);
    }
}
