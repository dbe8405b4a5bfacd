/*
 * Renames a workspace from console arguments. Execute accepts no options and takes either an old
 * and a new name, or only a new name. RenameWorkspace resolves the workspace, from the current
 * directory when the old name is empty, and passes it to RenameWorkspaceCmdImpl.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class WorkspaceRenameCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_WORKSPACE_RENAME");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_WORKSPACE_RENAME");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_WORKSPACE_RENAME");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            if (!CheckCommandOptions.Check(cla, null, out string invalidOpt))
            {
                cmdNotifier.NotifyError(invalidOpt);
                return 1;
            }

            string arg1 = cla.ReadArgument();
            string arg2 = cla.ReadArgument();

            if (string.IsNullOrEmpty(arg1))
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // With a single argument, that argument is the new name. The empty old name then makes
            // RenameWorkspace use the current workspace.
            if (string.IsNullOrEmpty(arg2))
            {
                arg2 = arg1;
                arg1 = string.Empty; // Renaming current workspace
            }

            return RenameWorkspace(cmdNotifier, arg1, arg2);
        }

        int RenameWorkspace(
            ICmdNotifier notifier,
            string oldName, string newName)
        {
            IWorkspaceHandler wkHandler = CmConnection.Get().GetWorkspaceHandler();

            WorkspaceInfo wkInfo = string.IsNullOrEmpty(oldName) ?
                GetCurrentWorkspace(true) :
                wkHandler.GetWorkspaceInfo(oldName);

            // A missing workspace throws CmException instead of returning 1, and Execute does not
            // catch it. The exception carries the old name, which is empty when renaming the
            // current workspace.
            if (wkInfo == null)
                throw new CmException("WK_DOESNT_EXIST", oldName);

            RenameWorkspaceCmdImpl renameCmd = new RenameWorkspaceCmdImpl(notifier);
            renameCmd.RenameWorkspace(wkInfo, newName);
            // Returns 0 whenever the rename call returns normally.
            return 0;
        }
    }
}
