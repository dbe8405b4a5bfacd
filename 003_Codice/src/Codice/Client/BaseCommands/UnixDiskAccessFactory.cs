/*
 * Each call to GetFSResolver returns a new NetUnixDiskAccess.
 */
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    internal class UnixDiskAccessFactory
    {
        internal static IUnixDiskAccess GetFSResolver()
        {
            return new NetUnixDiskAccess();
        }
    }
}
