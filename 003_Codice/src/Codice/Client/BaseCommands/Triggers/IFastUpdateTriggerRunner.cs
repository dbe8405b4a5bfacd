/*
 * Runs triggers before and after an update that moves between changesets srcCsetId and dstCsetId.
 * Only the after call also receives the updated items.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands.Update;

namespace Codice.Client.BaseCommands.Triggers
{
    public interface IFastUpdateTriggerRunner
    {
        void RunBeforeUpdateTriggers(
            WorkspaceInfo wkInfo,
            long srcCsetId,
            long dstCsetId);

        void RunAfterUpdateTriggers(
            WorkspaceInfo wkInfo,
            TriggerManager.IUpdatedItems updatedItems,
            long srcCsetId,
            long dstCsetId);
    }
}
