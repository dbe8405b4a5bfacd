/*
 * Moves a workspace, given by spec or name, to a new location. A regular workspace only needs its
 * target directory to exist before the workspace handler relocates it. A dynamic workspace is
 * relocated by mounting it at the new path, so the target path is prepared and normalized first,
 * and the command then waits for the mount.
 */
using System;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Cm.Commands
{
    internal class WorkspaceMoveCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_WORKSPACE_MOVE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_WORKSPACE_MOVE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_WORKSPACE_MOVE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            string wkName;

            var specArg = cla.ReadArgument();
            if (string.IsNullOrEmpty(specArg))
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // A bare name such as "main" becomes "wk:main", so SpecGenerator always parses a
            // workspace spec.
            if (!specArg.StartsWith("wk:"))
                specArg = "wk:" + specArg;

            var specGenerator = new SpecGenerator();
            var wkSpec = specGenerator.GenWorkspaceSpec(specArg);
            if (wkSpec == null)
            {
                cmdNotifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ErrorWkNameNonExistent));
                return 1;
            }

            // A spec that fails to parse and one that resolves to no workspace report the same
            // non-existent-workspace error.
            var workspace = SpecResolver.ResolveWokspaceSpec(wkSpec);
            if (workspace == null)
            {
                cmdNotifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ErrorWkNameNonExistent));
                return 1;
            }

            wkName = wkSpec.WorkspaceName;

            string loc = cla.ReadArgument();
            // Fewer than two arguments read means no target location was given.
            if (cla.ArgumentReadCount() < 2)
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            if (wkName == null || loc == null)
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            var wkHandler = CmConnection.Get().GetWorkspaceHandler();

            // For a regular workspace, a missing target directory is created and the handler moves
            // the workspace. The command returns 0 with no further messages.
            if (!workspace.IsDynamic)
            {
                loc = Platform.GetPath(loc);
                if (!Directory.Exists(loc))
                    Directory.CreateDirectory(loc);

                wkHandler.ChangeWorkspaceLocation(workspace, loc);

                return 0;
            }

            // For a dynamic workspace, only the parent directory is created here. The target
            // itself goes through CleanDirectoryIfExistsAndEmpty before mounting.
            DynamicWorkspaceDirectory.CreateParentIfItDoesntExist(loc);

            DynamicWorkspaceDirectory.CleanDirectoryIfExistsAndEmpty(loc);
            // A Windows root volume path is replaced by what FixWindowsRootVolumePath returns for
            // its volume id.
            if (PathHelper.IsWindowsRootVolume(loc))
                loc = FixWindowsRootVolumePath.Fix(PathHelper.GetVolumeId(loc));

            // At this point all Windows paths are captial letters + :/ like
            // C:/Users/user/file.txt
            // Mounted volumes are buggy and can't bind paths with the volume letter
            // in lower case
            if (PlatformIdentifier.IsWindows())
            {
                loc = Path.GetFullPath(loc);
                // Only the first character is lowered, for example "C:\Users\me" becomes
                // "c:\Users\me" after GetFullPath.
                loc = char.ToLower(loc[0]) + loc.Substring(1);
            }

            // We need to move the Dynamic Workspace by mounting it
            // on the new path

            wkHandler.ChangeWorkspaceLocation(workspace, loc);

            cmdNotifier.NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.WaitingForDynamicWorkspaceToBeMoved));

            // The wait gets a 30-second limit, the same as in dynamic creation.
            TimeSpan dynamicWorkspaceTimeLimit = TimeSpan.FromSeconds(30);

            wkHandler.WaitUntilDynamicWorkspaceIsMounted(workspace, dynamicWorkspaceTimeLimit);

            cmdNotifier.NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DynamicWorkspaceMoved));

            return 0;
        }
    }
}
