/*
 * Update triggers keyed only by workspace, with no changeset ids; only the after call receives the
 * updated items.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands.Update;

namespace Codice.Client.BaseCommands.Triggers
{
    public interface IPartialUpdateTriggerRunner
    {
        void RunBeforeUpdateTriggers(WorkspaceInfo wkInfo);

        void RunAfterUpdateTriggers(
            WorkspaceInfo wkInfo,
            TriggerManager.IUpdatedItems updatedItems);
    }
}
