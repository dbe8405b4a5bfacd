/*
 * Adapts partial and fast workspace updates to the trigger manager. Each method resolves the
 * workspace's repository and, if found, runs the before or after update triggers on the
 * workspace's client path. When no repository can be resolved for the workspace, the triggers are
 * skipped without error.
 */
using Codice.CM.Common;
using Codice.CM.WorkspaceServer;

namespace Codice.Client.BaseCommands.Triggers
{
    public class PartialUpdateTriggerRunner : IPartialUpdateTriggerRunner
    {
        void IPartialUpdateTriggerRunner.RunBeforeUpdateTriggers(WorkspaceInfo wkInfo)
        {
            RepositoryInfo repInfo;
            if (!TriggerManager.TryGetServerFromPath(wkInfo, out repInfo))
                return;

            // Partial updates carry no source or destination changeset, so -1 is passed for both.
            TriggerManager.RunBeforeUpdateTriggers(wkInfo, repInfo, wkInfo.ClientPath, -1, -1);
        }

        void IPartialUpdateTriggerRunner.RunAfterUpdateTriggers(
            WorkspaceInfo wkInfo, TriggerManager.IUpdatedItems updatedItems)
        {
            RepositoryInfo repInfo;
            if (!TriggerManager.TryGetServerFromPath(wkInfo, out repInfo))
                return;

            TriggerManager.RunAfterUpdateTriggers(wkInfo, repInfo, wkInfo.ClientPath, updatedItems, -1, -1);
        }
    }

    public class FastUpdateTriggerRunner : IFastUpdateTriggerRunner
    {
        void IFastUpdateTriggerRunner.RunBeforeUpdateTriggers(
            WorkspaceInfo wkInfo, long srcCsetId, long dstCsetId)
        {
            RepositoryInfo repInfo;
            if (!TriggerManager.TryGetServerFromPath(wkInfo, out repInfo))
                return;

            // Fast updates pass the real source and destination changesets through to the
            // triggers.
            TriggerManager.RunBeforeUpdateTriggers(wkInfo, repInfo, wkInfo.ClientPath, srcCsetId, dstCsetId);
        }

        void IFastUpdateTriggerRunner.RunAfterUpdateTriggers(
            WorkspaceInfo wkInfo,
            TriggerManager.IUpdatedItems updatedItems,
            long srcCsetId,
            long dstCsetId)
        {
            RepositoryInfo repInfo;
            if (!TriggerManager.TryGetServerFromPath(wkInfo, out repInfo))
                return;

            TriggerManager.RunAfterUpdateTriggers(
                wkInfo, repInfo, wkInfo.ClientPath, updatedItems, srcCsetId, dstCsetId);
        }
    }
}
