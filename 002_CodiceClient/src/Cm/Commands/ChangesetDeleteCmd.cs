/*
 * Deletes a changeset named by a spec and keeps the workspace in step when that changeset is the
 * head of the branch the workspace is working on. Execute validates the arguments and resolves the
 * spec to a repository and a changeset. For a head changeset in the current repository, it checks
 * that undo is applicable and that the workspace has no changes before removing anything. After
 * such a head is removed, it updates the workspace while ignoring changes. Failures either return
 * 1 or surface as exceptions.
 */
using System;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    class ChangesetDeleteCmd : BaseConsoleCmd
    {
        #region BaseConsoleCmd

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CHANGESET_DELETE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CHANGESET_DELETE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CHANGESET_DELETE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string sError;

            if (!CheckCommandOptions.Check(cla, null, out sError))
            {
                notifier.NotifyError(sError);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // Fewer than three counted arguments shows usage before any spec is parsed or
            // resolved.
            if (cla.ArgumentCount() < 3)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            ChangesetSpec targetCsetSpec = BuildChangesetSpec(
                cla.ReadArgument(), UnityOrgResolver);

            // The repository is resolved on its own so it can later be compared with the current
            // repository.
            RepositoryInfo targetRepo = new SpecResolver(GetCurrentRepository()).GetRepInfo(
                targetCsetSpec.repSpec);

            var targetCset = new SpecResolver(GetCurrentRepository()).ResolveChangesetSpec(
                targetCsetSpec);

            // A spec that parses but names no changeset is reported with its number and repository
            // display string.
            if (targetCset == null)
            {
                throw new CmClientException("CMD_ERROR_NO_SUCH_CHANGESET",
                    targetCsetSpec.csNumber, targetCsetSpec.repSpec.ToDisplayString());
            }

            WorkspaceInfo wkInfo = GetWorkspaceFromPath(GetWorkspacePath(cla), false);

            bool bIsChangesetCurrentBranchHead = IsChangesetCurrentBranchHead(wkInfo, targetCset, targetRepo);

            // The head case needs extra checks because removing the changeset the workspace's
            // branch points at affects the workspace itself.
            if (bIsChangesetCurrentBranchHead)
            {
                ApplicableWorkspaceCommandsChecker.CheckCommand(
                    wkInfo, WorkspaceCommandType.Undo);

                notifier.NotifyMessage(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.UndoToAncestorProgressMessage));

                // This check runs before RemoveChangeset, so a workspace with changes stops the
                // command while the changeset still exists.
                if (ChangesetMoveCmd.HasChanges(wkInfo))
                {
                    throw new Exception(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.CheckinUndoHiddenChangesError));
                }
            }

            ChangesetDeleteCmdImpl impl = new ChangesetDeleteCmdImpl(notifier);
            // A false result, unlike an exception, is reported with a message built from the spec
            // and exit code 1.
            if (!impl.RemoveChangeset(targetCsetSpec))
            {
                notifier.NotifyError(GetErrorMessage(targetCsetSpec));
                return 1;
            }

            // Only a removed head changeset triggers an update of the workspace from its client
            // path.
            if (bIsChangesetCurrentBranchHead)
            {
                UpdateCmdImpl updateImpl = new UpdateCmdImpl(notifier);
                updateImpl.Update(wkInfo.ClientPath, UpdateFlags.IgnoreChanges);
            }

            return 0;
        }
        #endregion

        /// <summary>
        /// Parses the spec text against the current repository. A null result is passed, with the
        /// original text, to ExceptIncorrectSpec.
        /// </summary>
        static ChangesetSpec BuildChangesetSpec(string csetSpec, IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator gen = new SpecGenerator(GetCurrentRepository());

            var spec = gen.GenChangesetSpec(false, csetSpec, unityOrgResolver);
            if (spec == null)
                gen.ExceptIncorrectSpec(csetSpec);

            return spec;
        }

        /// <summary>
        /// True only when the workspace has a working branch, the target repository equals the
        /// current one, and the branch's changeset equals the target's id.
        /// </summary>
        static bool IsChangesetCurrentBranchHead(WorkspaceInfo wkInfo, ChangesetInfo targetCset, RepositoryInfo targetRepo)
        {
            BranchInfo currentBranch = WorkingBranchCalculator.GetWorkingBranch(wkInfo);

            if (currentBranch == null)
                return false;

            if (!targetRepo.Equals(GetCurrentRepository()))
                return false;

            return currentBranch.Changeset == targetCset.ChangesetId;
        }

        /// <summary>
        /// For changeset 12, the spec reads 'cs:12@' followed by the repository's display string.
        /// </summary>
        static string GetErrorMessage(ChangesetSpec csetSpec)
        {
            string spec = string.Format("cs:{0}@{1}", csetSpec.csNumber, csetSpec.repSpec.ToDisplayString());
            return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.NonRemovableChangesetRootError, spec);
        }
    }
}
