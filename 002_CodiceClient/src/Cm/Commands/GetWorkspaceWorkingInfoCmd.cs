/*
 * Reports how a workspace is working, for a path argument or, when none is given, the current
 * directory. WorkspaceConfigurationCalculator works out the working mode, working object and
 * repository, and the command prints them as one line shaped "mode object@server". The repository
 * text is parsed into a RepositorySpec against the configured workspace server, so the printed
 * server comes from its display form. Only the machine-readable options are accepted.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.Specs.Generators;

namespace Codice.Client.Cm.Commands
{
    class GetWorkspaceWorkingInfoCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                 "CMD_DESCRIPTION_GETWORKSPACEINFO");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                 "CMD_USAGE_GETWORKSPACEINFO");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                 "CMD_HELP_GETWORKSPACEINFO");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            List<string> validOptions = new List<string>();

            KnownCommandOptions.MachineReadable.Add(validOptions);

            string errMsg;
            if (!CheckCommandOptions.Check(cla, validOptions, out errMsg))
            {
                notifier.NotifyError(errMsg);
                return 1;
            }

            ReadMachineReadableOptions(cla);

            string path = cla.ReadArgument();
            if (string.IsNullOrEmpty(path))
            {
               path = CurrentDirectory.Get();
            }

            WorkspaceInfo wkInfo = GetWorkspaceFromPath(path);

            WorkspaceConfigurationCalculator wkWorkingInfo = new WorkspaceConfigurationCalculator();
            // The machine-readable flag that ReadMachineReadableOptions sets is passed in here, so
            // those options must be read before this call.
            wkWorkingInfo.Calculate(wkInfo, mbMachineReadable);

            RepositorySpec repSpec = Codice.Client.Common.Specs.Generators.
                RepositorySpecGenerator.Parse(false, wkWorkingInfo.GetRepository(),
                ClientConfig.Get().GetWorkspaceServer(),
                null);

            string workingMode = wkWorkingInfo.GetWorkingModeCode();

            string workingModeString = WorkingModeCode.GetWorkingModeString(workingMode);

            string workingObject = wkWorkingInfo.GetWorkingObject();
            string server = repSpec.ToDisplayString();

            // The first argument is the human-readable line; the next three are raw fields, and
            // they carry the mode code rather than its display string.
            notifier.NotifyRawMessage(
                string.Format("{0} {1}@{2}",
                    workingModeString,
                    workingObject,
                    server),
                workingMode,
                workingObject,
                server);

            return 0;
        }
    }
}
