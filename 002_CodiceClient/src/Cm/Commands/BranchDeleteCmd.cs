/*
 * Deletes every branch spec given on the command line, in order, optionally together with their
 * changesets (--delete-changesets). The workspace from -wk/--workspace or the current directory is
 * looked up without failing. Each spec resolves its own repository, so one call can delete
 * branches in different repositories.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class BranchDeleteCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_BRANCH_DELETE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_BRANCH_DELETE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_BRANCH_DELETE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            string[] validOptions = { "--delete-changesets" };
            string errorMessage;

            if (!CheckCommandOptions.Check(cla, validOptions, out errorMessage))
            {
                cmdNotifier.NotifyError(errorMessage);
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string wkPath = GetWorkspacePath(cla);
            // false makes a path outside any workspace give a null wkInfo instead of an exception,
            // and that null is passed on to DeleteBranch.
            WorkspaceInfo wkInfo = GetWorkspaceFromPath(wkPath, false);
            SpecGenerator specGen = new SpecGenerator();
            SpecResolver specResolver = new SpecResolver(GetCurrentRepository());

            BranchCmdImpl impl = new BranchCmdImpl(cmdNotifier);

            // Starts with no flags set; IncludeChangesets is OR-ed in only when the option is
            // present.
            DeleteBranchOptions deleteOptions = new DeleteBranchOptions();

            if (cla["--delete-changesets"] != null)
                deleteOptions |= DeleteBranchOptions.IncludeChangesets;

            string brSpecText;
            // The original spec text, not the parsed spec, is what DeleteBranch receives.
            while ((brSpecText = cla.ReadArgument()) != null)
            {
                BranchSpec branchSpec =
                    specGen.GenBranchSpec(false, brSpecText, UnityOrgResolver);

                RepositoryInfo repInfo = specResolver.GetRepInfo(branchSpec.repSpec);

                impl.DeleteBranch(wkInfo, repInfo, brSpecText, deleteOptions, UnityOrgResolver);
            }

            // Success depends only on whether any spec argument was read; with none, usage is
            // printed and 1 is returned.
            if (cla.ArgumentReadCount() > 0)
                return 0;

            cmdNotifier.NotifyError(GetUsage(cla));
            return 1;
        }
    }
}
