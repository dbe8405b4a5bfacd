/*
 * Moves a changeset onto a named branch in the same repository and creates that branch from the
 * changeset's parent when it does not exist. The changeset spec and branch spec are read in that
 * order and must name the same repository before any server lookup happens. The workspace's
 * working branch decides the extra steps. When the changeset lives on that branch, the workspace
 * must accept commands and have no pending changes, and after the move it is updated to the last
 * changeset on its branch. Branch creation, the move and the update are all handled by helper
 * command objects that share this command's notifier.
 */
using System;

using Codice.CM.Common;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class ChangesetMoveCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CHANGESET_MOVE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CHANGESET_MOVE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CHANGESET_MOVE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            // An unknown option prints the error followed by the usage text.
            if (!CheckCommandOptions.Check(cla, null, out string errorMessage))
            {
                cmdNotifier.NotifyError(errorMessage);
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // Arguments are counted before any spec is parsed, so a short command line only prints
            // the usage.
            if (cla.ArgumentCount() < 4)
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            var specGenerator = new SpecGenerator(GetCurrentRepository());

            string csSpecString = cla.ReadArgument();

            ChangesetSpec csSpec = specGenerator.GenChangesetSpec(
                false,
                csSpecString,
                UnityOrgResolver);
            if (csSpec == null)
                specGenerator.ExceptIncorrectSpec(csSpecString);

            string brSpecString = cla.ReadArgument();

            // The "as" cast turns a branch spec of any other kind into null, and that null is
            // reported as an incorrect spec, the same as unparsable text.
            BranchNameSpec brSpec = specGenerator.GenBranchSpec(
                false,
                brSpecString,
                UnityOrgResolver) as BranchNameSpec;
            if (brSpec == null)
                specGenerator.ExceptIncorrectSpec(brSpecString);

            // Moving across repositories is refused here, before any server is contacted.
            if (!csSpec.repSpec.Equals(brSpec.repSpec))
                throw new CmClientException("CHANGESET_MOVE_REPOSITORY_MISMATCH");

            // After the equality check, the branch's repository is also the changeset's
            // repository, so one RepositoryInfo serves both.
            RepositoryInfo repInfo = new SpecResolver(
                GetCurrentRepository()).GetRepInfo(brSpec.repSpec);

            ChangesetInfo sourceCSInfo =
                CmConnection.Get().GetItemHandler(repInfo.Server).GetChangesetInfo(
                    repInfo.Id, csSpec.csNumber);

            if (sourceCSInfo == null)
            {
                throw new CmClientException(
                    "CMD_ERROR_NO_SUCH_CHANGESET", csSpec.csNumber, csSpec.repSpec.ToDisplayString());
            }

            string wkPath = GetWorkspacePath(cla);

            WorkspaceInfo wkInfo = GetWorkspaceFromPath(wkPath, false);

            BranchInfo workngBranch = WorkingBranchCalculator.GetWorkingBranch(wkInfo);

            // This is true only when a working branch exists and its id equals the changeset's
            // branch id. For example, working branch 12 with the changeset on 12 gives true; with
            // the changeset on 30 the workspace is neither checked nor updated.
            bool movingInCurrentBranch = workngBranch != null &&
                workngBranch.Id == sourceCSInfo.BranchId;

            if (movingInCurrentBranch)
            {
                ApplicableWorkspaceCommandsChecker.CheckCommand(
                    wkInfo, WorkspaceCommandType.Any);

                cmdNotifier.NotifyMessage(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.PerformingWkTreeValidation));

                // Pending changes block the move, because the workspace is updated to a different
                // changeset afterwards.
                if (HasChanges(wkInfo))
                {
                    throw new Exception(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.UncheckedInChanges));
                }
            }

            BranchInfo dstBranch = CmConnection.Get().GetBranchHandler(
                repInfo.Server).GetBranchInfoByName(repInfo.Id, brSpec.brName);

            if (dstBranch == null)
            {
                var createBranchCmd = new BranchCmdImpl(cmdNotifier);

                // The new branch starts at the source changeset's parent, so the moved changeset
                // keeps the same base.
                dstBranch = createBranchCmd.CreateBranch(
                    repInfo,
                    brSpec.brName,
                    sourceCSInfo.ParentId,
                    string.Empty);
            }

            var cmd = new ChangesetMoveCmdImpl(cmdNotifier);

            cmd.MoveChangeset(repInfo, sourceCSInfo, dstBranch);

            if (movingInCurrentBranch)
            {
                // The changeset has left the working branch, so the workspace moves to that
                // branch's new last changeset.
                var updateCmd = new UpdateCmdImpl(cmdNotifier);

                updateCmd.Update(wkInfo.ClientPath, UpdateFlags.LastChangesetOnBranch);
            }

            return 0;
        }

        /// <summary>
        /// Workspace status runs without a notifier. Changed private files are not detected, but
        /// hidden, switched and xlinked items are. A null change list counts as no changes.
        /// </summary>
        internal static bool HasChanges(WorkspaceInfo wkInfo)
        {
            var workspaceStatusCmd = new WorkspaceStatusCmdImpl(null);

            var options = WorkspaceStatusOptions.DontDetectChangedPrivates
                | WorkspaceStatusOptions.CalculateHidden
                | WorkspaceStatusOptions.CalculateSwitched
                | WorkspaceStatusOptions.CalculateXlinked;

            WorkspaceStatusResult statusResult = workspaceStatusCmd.GetChanges(
                wkInfo,
                options,
                new MovedMatchingOptions());

            return statusResult.Changes != null && statusResult.Changes.Count > 0;
        }
    }
}
