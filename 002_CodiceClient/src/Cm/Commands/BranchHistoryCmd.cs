/*
 * Prints the history of one branch. It accepts --dateformat plus the machine-readable options,
 * parses the branch spec, takes the repository named in the spec or falls back to the current one,
 * and resolves the branch. It then asks BranchCmdImpl for the history tree and hands it to
 * BranchHistoryPrinter together with the date format and output mode.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class BranchHistoryCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_BRANCH_HISTORY");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_BRANCH_HISTORY");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_BRANCH_HISTORY");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            var validOptions = new List<string> { "--dateformat" };
            // Adds the machine-readable option names to the accepted list before validation.
            KnownCommandOptions.MachineReadable.Add(validOptions);

            if (!CheckCommandOptions.Check(cla, validOptions, out string errorMessage))
            {
                cmdNotifier.NotifyError(errorMessage);
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            var dateFormat = cla["--dateformat"];

            // Must run before the printer is built, because mbMachineReadable is passed to it by
            // value.
            ReadMachineReadableOptions(cla);

            string brSpecText = cla.ReadArgument();

            if (brSpecText == null)
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            SpecGenerator specGen = new SpecGenerator();

            BranchSpec branchSpec = specGen.GenBranchSpec(false, brSpecText, UnityOrgResolver);

            if (branchSpec == null)
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            RepositoryInfo repInfo = null;

            // A spec with no repository, or one that does not resolve, falls back to the current
            // workspace's repository; outside a workspace this throws NO_REP_FOR_CLIENT_SPEC.
            if (branchSpec.repSpec != null)
            {
                repInfo = Codice.Client.Common.RepositorySpecResolverProvider.Get().GetRepInfo(
                    branchSpec.repSpec);
            }

            if (repInfo == null)
            {
                repInfo = GetCurrentRepository();

                if (repInfo == null)
                {
                    throw new CmException(
                        "NO_REP_FOR_CLIENT_SPEC",
                        brSpecText, "br:/main/task001@rep:default@localhost:8084");
                }
            }

            SpecResolver specResolver = new SpecResolver(repInfo);

            // The cast relies on the resolver returning a BranchInfo for a branch spec; a null
            // result throws DOES_NOT_EXIST.
            BranchInfo branchInfo = (BranchInfo)specResolver.GetObjectInfoFromSpec(branchSpec);

            if (branchInfo == null)
                throw new CmException("DOES_NOT_EXIST", brSpecText);

            BranchCmdImpl impl = new BranchCmdImpl(cmdNotifier);

            BranchHistory history = impl.GetBranchHistory(repInfo, branchInfo);

            BranchHistoryPrinter printer = new BranchHistoryPrinter(
                cmdNotifier,
                history,
                repInfo.GetRepSpec(),
                dateFormat,
                mbMachineReadable);

            printer.PrintResults();

            return 0;
        }
    }
}
