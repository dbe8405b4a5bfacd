/*
 * After a partial switch, brings pending changes back by applying the shelveset recorded in the
 * switch result, when the result asks for it.
 */
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class PendingChangesAfterPartialSwitch
    {
        public PendingChangesAfterPartialSwitch(
            IApplyShelveAfterPartialSwitchOperations applyShelveOperations)
        {
            mApplyShelveOperations = applyShelveOperations;
        }

        public bool Apply(
            WorkspaceInfo wkInfo,
            PendingChangesBeforeSwitchResult switchResult)
        {
            // Nothing to bring back counts as success. Otherwise the result is whatever
            // ApplyShelve returns, and FromPath throws if no repository resolves from the
            // workspace root.
            if (!switchResult.BringPendingChanges)
                return true;

            return mApplyShelveOperations.ApplyShelve(
                wkInfo,
                GetRepositoryInfo.FromPath(wkInfo, wkInfo.ClientPath),
                switchResult.ShelvesetId);
        }

        readonly IApplyShelveAfterPartialSwitchOperations mApplyShelveOperations;
    }
}
