/*
 * Checks a new workspace name against a size limit of 100 and the object-name rules, then asks the
 * current connection's workspace handler to rename the workspace. Dynamic workspaces are rejected
 * with ERROR_CANNOT_RENAME_DYNAMIC_WK, after the name checks but before any rename. The same
 * WorkspaceInfo instance that was passed in is returned.
 */
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class RenameWorkspaceCmdImpl : CmdImpl
    {
        public RenameWorkspaceCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        public WorkspaceInfo RenameWorkspace(WorkspaceInfo wkInfo, string newName)
        {
            ArgumentsCheck.CheckFieldSize(
                newName,
                LocalizedField.GetWkNameField(),
                WORKSPACE_NAME_MAX_LENGTH);

            ArgumentsCheck.CheckObjectName(
                newName,
                LocalizedField.GetWkNameField());

            IWorkspaceHandler wkHandler =
                CmConnection.Get().GetWorkspaceHandler();

            if (wkInfo.IsDynamic)
                throw new CmClientException("ERROR_CANNOT_RENAME_DYNAMIC_WK");

            wkHandler.RenameWorkspace(wkInfo, newName);

            return wkInfo;
        }

        const int WORKSPACE_NAME_MAX_LENGTH = 100;
    }
}
