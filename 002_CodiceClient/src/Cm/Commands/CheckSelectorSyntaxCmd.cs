/*
 * Checks that a workspace selector parses, and with --spec prints the configuration it resolves
 * to. The selector text comes from the file named by --file, or otherwise from all of standard
 * input. Execute first validates options and reads the machine-readable settings. It then loads
 * the text, rejects leftover arguments and parses with SelectorManager.ParseSelector. Last, it
 * optionally hands the parsed selector to PrintWorkspaceSelectorSpec. Bad options or extra
 * arguments return 1, and a parse failure is not caught here, so it reaches the caller as an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Common.Selectors;
using Codice.CM.WorkspaceServer;
using Codice.Client.Common.Specs.Generators;

namespace Codice.Client.Cm.Commands
{
    class CheckSelectorSyntaxCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription() { return CmHelpLocalization.GetString("CMD_DESCRIPTION_CHECKSELECTORSYNTAX"); }
        protected override string DoGetUsage() { return CmHelpLocalization.GetString("CMD_USAGE_CHECKSELECTORSYNTAX"); }
        protected override string DoGetHelp() { return CmHelpLocalization.GetString("CMD_HELP_CHECKSELECTORSYNTAX"); }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            List<string> options = new List<string>() {
                "--file",
                "--spec"};

            // The machine-readable option names are appended so that CheckCommandOptions.Check
            // accepts them together with --file and --spec.
            KnownCommandOptions.MachineReadable.Add(options);

            string error;
            if (!CheckCommandOptions.Check(cla, options, out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            ReadMachineReadableOptions(cla);

            string  selectorString;
            if (cla["--file"] != null)
            {
                selectorString = SelectorBuilder.GetSelectorFromFile(cla["--file"]);
            }
            else
            {
                // Without --file the command reads standard input to its end, so it waits until
                // that stream is closed.
                using (Stream inputStream = Console.OpenStandardInput())
                    using (StreamReader sr = new StreamReader(inputStream))
                        selectorString = sr.ReadToEnd();
            }

            // This runs after the input is loaded; a nonzero ArgumentReadCount is treated as a
            // usage error and nothing is parsed.
            if (cla.ArgumentReadCount() != 0)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // Syntax errors surface as exceptions from the parser; the command returns 0 only when
            // parsing and any --spec printing finish.
            WorkspaceSelector selector = SelectorManager.ParseSelector(selectorString);

            if (cla["--spec"] != null)
                PrintWorkspaceSelectorSpec(notifier, selector, mbMachineReadable, UnityOrgResolver);

            return 0;
        }

        /// <summary>
        /// Derives the working mode, working object and repository from the selector and prints
        /// them as "mode object@repository". For example, a mode string M, object /main and
        /// repository display r@s give "M /main@r@s". The machine-readable fields carry the raw
        /// mode code rather than its display string.
        /// </summary>
        static void PrintWorkspaceSelectorSpec(
            ICmdNotifier notifier, WorkspaceSelector selector, bool machineReadable, IUnityOrgResolver unityOrgResolver)
        {
            WorkspaceConfigurationCalculator calculator = new WorkspaceConfigurationCalculator();
            calculator.CalculateFromSelector(selector, machineReadable);

            RepositorySpec repSpec = RepositorySpecGenerator.Parse(
                false, calculator.GetRepository(), ClientConfig.Get().GetWorkspaceServer(), unityOrgResolver);

            string mode = calculator.GetWorkingModeCode();
            string strMode = WorkingModeCode.GetWorkingModeString(mode);
            string item = calculator.GetWorkingObject();

            notifier.NotifyRawMessage(
                string.Format(
                    "{0} {1}@{2}",
                    strMode,
                    item,
                    repSpec.ToDisplayString()),
                mode,
                item,
                repSpec.ToDisplayString());
        }
    }
}
