/*
 * Deletes one workspace, named by a spec or a path, or taken from the current directory. Execute
 * reads the options, resolves the single argument to a WorkspaceInfo and asks the user through
 * UserAnswer where confirmation applies. It then deletes through the workspace handler, keeping
 * metadata when --keepmetadata is given.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class WorkspaceDeleteCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_WORKSPACE_DELETE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_WORKSPACE_DELETE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_WORKSPACE_DELETE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            string[] knownOptions = new string[]
            {
                "--keepmetadata",
                "--force"
            };

            if (!CheckCommandOptions.Check(cla, knownOptions, out var invalidOpt))
            {
                cmdNotifier.NotifyError(invalidOpt);
                return 1;
            }

            bool bKeepMetadata = cla["--keepmetadata"] != null;
            bool bForce = cla["--force"] != null;

            var userAnswer = new UserAnswer(
                GetConsolePrinter(), GetConsoleReader());

            WorkspaceInfo wkInfo = null;

            string param = cla.ReadArgument();

            // Without an argument the current directory is used. --force skips the question, and
            // any answer other than Yes ends with exit code 0 and nothing deleted.
            if (string.IsNullOrEmpty(param))
            {
                if (!bForce &&
                    !UseCurrentDirectory(userAnswer))
                    return 0;

                param = CurrentDirectory.Get();
            }

            // Only one argument is accepted; a second one is a usage error.
            if (cla.ReadArgument() != null)
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            try
            {
                IWorkspaceHandler wkHandler = CmConnection.Get().GetWorkspaceHandler();

                if (param.StartsWith("wk:"))
                {
                    wkInfo = GetWorkspaceFromSpec(wkHandler, param);
                }
                else
                {
                    // 1st - Is it a wk path?
                    WorkspaceInfo wkParamInfo = wkHandler.GetWorkspaceFromPath(
                        Platform.GetPath(param));

                    // The path must be the workspace root itself. A path inside a workspace
                    // resolves to that workspace but does not match, so it falls through to the
                    // '@' check for a spec.
                    if (wkParamInfo != null &&
                        wkParamInfo.ClientPath == Platform.GetPath(param))
                    {
                        wkInfo = wkParamInfo;
                    }
                    else if (param.IndexOf("@") != -1)
                    {
                        // 2nd - Is it a wk spec?
                        param = "wk:" + param;

                        wkInfo = GetWorkspaceFromSpec(wkHandler, param);
                    }
                }

                // Reached when no route found a workspace, for example with a plain name that has
                // no '@'. The catch below turns the exception into exit code 1.
                if (wkInfo == null)
                    throw new CmException("WK_DOESNT_EXIST", param);

                // A dynamic workspace needs an extra confirmation unless --force is given;
                // declining returns 0 without deleting.
                if (wkInfo.IsDynamic && !bForce)
                {
                    if (!DeleteDynamicWorkspace(userAnswer))
                        return 0;
                }

                CmConnection.Get().GetWorkspaceHandler().DeleteWorkspace(
                    wkInfo, bKeepMetadata);

                cmdNotifier.NotifyMessage(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.WorkspaceDeleted,
                    wkInfo.Name));
            }
            catch (CmException ex)
            {
                cmdNotifier.NotifyError(ex.Message);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Both prompts take only an explicit Yes as consent.
        /// </summary>
        static bool UseCurrentDirectory(UserAnswer userAnswer)
        {
            UserAnswer.Answer answer = userAnswer.AskYesNo(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.UseCurrentWkPath));

            return answer == UserAnswer.Answer.Yes;
        }

        static bool DeleteDynamicWorkspace(UserAnswer userAnswer)
        {
            UserAnswer.Answer answer = userAnswer.AskYesNo(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ConfirmDeleteDynamicWk));

            return answer == UserAnswer.Answer.Yes;
        }
    }
}
