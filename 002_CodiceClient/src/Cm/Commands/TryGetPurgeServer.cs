/*
 * Picks the server for purge sub-commands that have no --server option: the workspace's repository
 * server first, then the configured workspace server, with an empty result treated as none.
 */
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal static class TryGetPurgeServer
    {
        internal static bool TryGet(out string server)
        {
            if (!BaseConsoleCmd.TryGetRepServerFromWorkspace(out server))
                server = ClientConfig.Get().GetWorkspaceServer();

            if (string.IsNullOrEmpty(server))
                server = null;

            return server != null;
        }
    }
}
