/*
 * Checks whether a command fits the kind of workspace it runs in. The workspace tree handler tells
 * whether the workspace is a Gaming UI one. A Standard command in such a workspace, or a Partial
 * command outside one, throws a localized exception. Any other command type passes.
 */
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public static class ApplicableWorkspaceCommandsChecker
    {
        public static void CheckCommand(WorkspaceInfo wkInfo, WorkspaceCommandType type)
        {
            bool isExecutedOnGameUIWorkspace = IsExecutedOnGameUIWorkspace(wkInfo);
            if (isExecutedOnGameUIWorkspace && type == WorkspaceCommandType.Standard)
                throw new System.Exception(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.CmdCannotBePerformedInPartialWk));
            if (!isExecutedOnGameUIWorkspace && type == WorkspaceCommandType.Partial)
                throw new System.Exception(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.CmdCannotBePerformedInStandardWk));
        }

        static bool IsExecutedOnGameUIWorkspace(WorkspaceInfo wkInfo)
        {
            return CmConnection.Get().GetWorkspaceTreeHandler().IsGameUIWorkspace(wkInfo);
        }
    }
}
