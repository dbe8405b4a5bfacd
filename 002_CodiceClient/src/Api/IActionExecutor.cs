/*
 * Declares launching an action on a workspace with an IOperationWatcher, then fetching a watcher
 * and an exception by workspace id.
 */
using System;

using Codice.CM.Common;
using Codice.Client.Api.Operations;

namespace Codice.Client.Api
{
    public interface IActionExecutor
    {
        void LaunchNotifierAction(
            WorkspaceInfo wkInfo, IOperationWatcher notifier, Action action);

        IOperationWatcher GetOperationWatcher(Guid wkId);

        Exception GetException(Guid wkId);
    }
}
