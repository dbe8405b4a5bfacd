/*
 * Runs a checkin in a partial workspace. Execute validates options, derives the path list and
 * local-change options through the partial checkin helper classes, applies pending changes, then
 * calls PartialCheckinCmdImpl.PartialCheckin while PrintCheckinProgress draws progress. On success
 * it prints the checked-in nodes, the created changesets and any skipped errors. On a checkin
 * conflict it merges the file conflicts and returns 1. Progress is stopped before any result
 * output and again in finally.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Partial;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Config;
using Codice.Client.BaseCommands.CheckIn;
using Codice.Client.GameUI.Checkin;

namespace Codice.Client.Cm.Commands
{
    internal class PartialCheckinCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CM.Common.CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_PARTIAL_CHECKIN");
        }

        protected override string DoGetUsage()
        {
            return CM.Common.CmHelpLocalization.GetString(
                "CMD_USAGE_PARTIAL_CHECKIN");
        }

        protected override string DoGetHelp()
        {
            return CM.Common.CmHelpLocalization.GetString(
                "CMD_HELP_PARTIAL_CHECKIN");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            // Before validation, the shared apply-local-changes and machine-readable option sets
            // are appended to these.
            List<string> acceptedArguments = new List<string>{
                "--applychanged",
                "--keeplock",
                "--silent",
                "--ignorefailed",
                "--symlink",
                "--private"
            };

            KnownCommandOptions.ApplyLocalChanges.Add(acceptedArguments);
            KnownCommandOptions.MachineReadable.Add(acceptedArguments);

            string message;
            if (!CheckCommandOptions.Check(cla, acceptedArguments, out message))
            {
                cmdNotifier.NotifyError(message);
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            ReadMachineReadableOptions(cla);

            bool bSilent = cla["--silent"] != null;
            bool bKeepLock = cla["--keeplock"] != null;
            bool bIgnoreFailed = cla["--ignorefailed"] != null;
            bool bProcessSymlinks = cla["--symlink"] != null;
            bool bPrivate = cla["--private"] != null;

            string comment = GetComment(cla);

            // The path list is never empty here, because the current directory is the fallback, so
            // paths[0] below exists. bForceApplyLocallyChanged is true only for explicit paths
            // that are all files.
            var paths = PartialCheckinArguments.ReadPathsFromArguments(
                cla, bProcessSymlinks, out bool bForceApplyLocallyChanged);

            var options = ApplyLocalChangesOptionsFromArguments.Get(
                bForceApplyLocallyChanged, bProcessSymlinks, cla);

            // --private also brings private items into the changes applied before the checkin.
            if (bPrivate)
                options.TypesToApply |= ChangeTypes.Private;

            // The workspace is taken from the first path only.
            WorkspaceInfo wkInfo = BaseConsoleCmd.GetWorkspaceFromPath(paths[0], true);

            UpgradeWorkspaceMetadataAfterOrgUnification.UpgradeIfNeeded(wkInfo);

            PartialCheckinCmdImpl partialCheckinCmdImpl = new PartialCheckinCmdImpl(cmdNotifier, wkInfo);

            List<ItemError> chkoutErrors = null;
            // Pending local changes are applied first; if that fails the command returns 1 before
            // any progress is shown. Errors collected here are later reported together with the
            // skipped ones.
            if (!partialCheckinCmdImpl.ApplyChanged(options, paths, out chkoutErrors))
                return 1;

            PrintCheckinProgress printCheckinProgress = new PrintCheckinProgress();
            List<ItemError> ignoredErrors = null;

            try
            {
                // Silent mode skips the start message, the progress display and the node results,
                // but the created changeset list is still printed.
                if (!bSilent)
                {
                    NotifyRawMessage(
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CheckinFileMessage),
                        new object[] { "CI_START" });

                    printCheckinProgress.Start(CheckinUploadProgressRenderBuilder.BuildCheckinUploadProgressRender(),
                        partialCheckinCmdImpl, cmdNotifier,
                        BaseConsoleCmd.IsOutputRedirected,
                        wkInfo.ClientPath);
                }

                CheckinTree ciTree = partialCheckinCmdImpl.PartialCheckin(paths,
                    comment, bKeepLock, bIgnoreFailed, out ignoredErrors);

                // Progress is stopped before results are printed, so the progress line does not
                // mix with them.
                printCheckinProgress.Stop();

                if (ciTree != null)
                {
                    if (!bSilent)
                    {
                        CheckinNodePrinter printer = new CheckinNodePrinter(cmdNotifier);
                        printer.PrintResults(ciTree.HeadChgTree, wkInfo);
                    }
                }

                if (ciTree != null)
                {
                    // Each created changeset is rendered as
                    // cs:<id>@br:<branch>@<repository>@<server>, e.g. cs:12@br:/main@code@server.
                    PrintCreatedChangesetOrShelve.Print(
                        ciTree,
                        BaseCommandsLocalization.Name.CreatedChangesetMessage,
                        "CHANGESET",
                        ci => $"cs:{ci.CreatedChangesetId}@br:{ci.BrInfo.BranchName}@{ci.RepInfo.Name}@{ResolveServer.ToDisplayString(ci.RepInfo.Server)}",
                        mbMachineReadable,
                        this);
                }
                
                // Errors skipped by the checkin are merged into the checkout error list, so both
                // are printed together.
                if (ignoredErrors != null)
                {
                    chkoutErrors.AddRange(ignoredErrors);
                }

                PrintCheckinIgnoredErrors.Print
                    (this, chkoutErrors, wkInfo);

                return 0;
            }
            catch (CheckinConflictsException ex)
            {
                printCheckinProgress.Stop();
                SolveCheckinConflicts.Solve(this, wkInfo, ex);
                return 1;
            }
            catch (CmClientException ex)
            {
                printCheckinProgress.Stop();

                // Only the too-many-ignored-errors case is handled here; any other client
                // exception propagates after progress is stopped.
                if (ex.KeyMessage != "CHECKIN_TOO_MANY_IGNORED_ERRORS")
                    throw;

                if (ignoredErrors != null)
                {
                    chkoutErrors.AddRange(ignoredErrors);
                }

                // Errors gathered so far are printed before the exception is rethrown to the
                // caller.
                PrintCheckinIgnoredErrors.Print(
                    cmdNotifier, chkoutErrors, wkInfo);

                throw;
            }
            finally
            {
                // Runs on every exit path; after an earlier Stop it returns immediately.
                printCheckinProgress.Stop();
            }
        }
    }
}
