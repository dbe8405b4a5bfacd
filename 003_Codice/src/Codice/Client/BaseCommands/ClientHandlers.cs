/*
 * Registers six local handlers in the connection's LocalHandlers table, each keyed by its
 * interface type and paired with the instance that class's Get() returns. They cover workspace,
 * cloud drive workspace, operations, selector, server and workspace tree handling.
 */
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.WorkspaceServer;

namespace Codice.Client.BaseCommands
{
    public static class ClientHandlers
    {
        /// <summary>
        /// Does no checks and returns nothing; each call repeats the same six RegisterHandler
        /// calls.
        /// </summary>
        public static void Register()
        {
            CmConnection.Get().LocalHandlers.RegisterHandler(
                typeof(IWorkspaceHandler),
                WorkspaceHandler.Get());

            CmConnection.Get().LocalHandlers.RegisterHandler(
                typeof(ICloudDriveWorkspaceHandler),
                CloudDriveWorkspaceHandler.Get());

            CmConnection.Get().LocalHandlers.RegisterHandler(
                typeof(IOperationsHandler),
                OperationsHandler.Get());

            CmConnection.Get().LocalHandlers.RegisterHandler(
                typeof(ISelectorHandler),
                SelectorHandler.Get());

            CmConnection.Get().LocalHandlers.RegisterHandler(
                typeof(IServerHandler),
                ServerHandler.Get());

            CmConnection.Get().LocalHandlers.RegisterHandler(
                typeof(IWorkspaceTreeHandler),
                WorkspaceTreeHandler.Get());
        }
    }
}
