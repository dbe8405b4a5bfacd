/*
 * Returns calculator options that always include incoming changes, adding the full-update flag
 * when it is enabled in the workspace's stored configuration.
 */
using Codice.CM.Common;
using Codice.CM.Common.Update.Partial;
using Codice.CM.WorkspaceServer.DataStore.Configuration;

namespace Codice.Client.GameUI.Update
{
    public static class GetOutOfDateCalculatorOptions
    {
        public static OutOfDateCalculator.Options ForWorkspace(WorkspaceInfo wkInfo)
        {
            OutOfDateCalculator.Options options = OutOfDateCalculator.Options.IsIncomingChanges;

            if (FullUpdateFlagStorage.IsEnabled(wkInfo))
                options |= OutOfDateCalculator.Options.IsFullUpdate;

            return options;
        }
    }
}
