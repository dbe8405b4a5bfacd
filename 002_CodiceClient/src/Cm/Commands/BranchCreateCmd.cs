/*
 * Creates one branch from a spec, optionally starting at a changeset (--changeset) or at a label's
 * changeset (--label), but never both. It validates the options, parses the branch spec, resolves
 * its repository with a resolver built on the current repository, and turns a label into its
 * changeset number through the marker handler of that repository's server. It then rejects
 * leftover arguments and passes the name, start changeset and comment to BranchCmdImpl. It returns
 * 0 on success and 1 after printing usage on bad input, while an unknown spec, repository or label
 * throws.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class BranchCreateCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_BRANCH_CREATE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_BRANCH_CREATE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_BRANCH_CREATE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            string[] validOptions = { "--changeset", "--label" };
            string errorMessage;

            if (!CheckCommandOptions.Check(cla, validOptions, out errorMessage))
            {
                cmdNotifier.NotifyError(errorMessage);
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string branchSpecText = cla.ReadArgument();

            if (branchSpecText == null)
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            SpecGenerator specGenerator = new SpecGenerator();

            string changesetSpecText = cla["--changeset"];
            string labelSpecText = cla["--label"];

            // Giving both starting points is a usage error.
            if ((changesetSpecText != null) && (labelSpecText != null))
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // -1 means no starting point was given; a valid changeset or label overwrites it.
            long fromChangesetId = -1;

            if (changesetSpecText != null)
            {
                ChangesetSpec changesetSpec = specGenerator.GenChangesetSpec(
                    false, changesetSpecText, UnityOrgResolver);

                if (changesetSpec == null)
                {
                    cmdNotifier.NotifyError(GetUsage(cla));
                    return 1;
                }

                fromChangesetId = changesetSpec.csNumber;
            }

            // The "as" cast turns a branch spec of any other kind into null, which is reported as
            // INCORREC_BRSPEC.
            BranchNameSpec branchSpec = specGenerator.GenBranchSpec(
                false, branchSpecText, UnityOrgResolver) as BranchNameSpec;

            if (branchSpec == null)
                throw new CmClientException(
                    "INCORREC_BRSPEC", branchSpecText);

            // Built with the current repository, which is null when the current directory is not
            // inside a workspace.
            SpecResolver specResolver = new SpecResolver(GetCurrentRepository());

            RepositoryInfo repInfo = specResolver.GetRepInfo(
                branchSpec.repSpec);

            if (repInfo == null)
            {
                // Throws with the spec text and a sample full branch spec as arguments.
                throw new CmException(
                    "NO_REP_FOR_CLIENT_SPEC",
                    branchSpecText, "br:/main/task001@rep:default@localhost:8084");
            }

            if (labelSpecText != null)
            {
                MarkerSpec labelSpec = specGenerator.GenMarkerSpec(
                    false, labelSpecText, UnityOrgResolver);

                if (labelSpec == null)
                {
                    cmdNotifier.NotifyError(GetUsage(cla));
                    return 1;
                }

                // The label is looked up by name within the target repository on that repository's
                // server; its changeset replaces any earlier start.
                MarkerInfo labelInfo = CmConnection.Get().GetMarkerHandler(repInfo.Server).GetMarkerInfoByName(
                        repInfo.Id, labelSpec.markerName);

                if (labelInfo == null)
                    throw new CmException(
                        "LB_NOT_FOUND", labelSpecText);

                fromChangesetId = labelInfo.Changeset;
            }

            // Anything still unread after the spec and options counts as extra words, so usage is
            // printed instead of creating the branch.
            if (TryDetectCommandMisspells(cla))
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            BranchCmdImpl impl = new BranchCmdImpl(cmdNotifier);

            // GetComment runs only here, so a configured external editor opens only after all
            // validation has passed.
            impl.CreateBranch(repInfo, branchSpec.brName,
                fromChangesetId, GetComment(cla));

            return 0;
        }

        /// <summary>
        /// True when any argument remains to be read.
        /// </summary>
        static bool TryDetectCommandMisspells(CommandLineArguments cla)
        {
            return (cla.PeekArgument() != null);
        }
    }
}
