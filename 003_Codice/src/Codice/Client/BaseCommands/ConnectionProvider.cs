/*
 * Hands out the item handler for a named server from the shared client connection.
 */
using Codice.CM.Interfaces;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class ConnectionProvider : FastUpdateCmdImpl.IConnectionProvider
    {
        public IItemHandler GetItemHandler(string server)
        {
            return CmConnection.Get().GetItemHandler(server);
        }
    }
}
