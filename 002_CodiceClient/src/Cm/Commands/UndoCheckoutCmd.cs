/*
 * Console command that undoes checkouts and, through ApplyChanges, applies local changes for the
 * given paths inside a locked workspace transaction. Execute builds the path list, modifier flags
 * and apply options. When the workspace changeset is deleted, Execute replaces the paths with the
 * workspace root, asks for confirmation unless --silent and --all are both given, and adds the
 * Update flag. DoUndoCheckout locks the workspace and swaps in a branchless working-branch
 * resolver. It then applies changes and undoes checkouts in one main transaction, restores the
 * resolver, and may run a workspace update before unlocking.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.WorkspaceServer;

namespace Codice.Client.Cm.Commands
{
    internal class UndoCheckoutCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_UNDOCHECKOUT");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_UNDOCHECKOUT");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_UNDOCHECKOUT");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // GetOptions includes the apply-local-changes and machine-readable option names in the
            // allowed list.
            if (!CheckCommandOptions.Check(cla, GetOptions(), out string errorOption))
            {
                notifier.NotifyError(errorOption);
                return 1;
            }

            ReadMachineReadableOptions(cla);

            bool bProcessSymlinks = cla["--symlink"] != null;

            List<string> paths = GetUncoPaths(cla, bProcessSymlinks);

            // GetUncoPaths falls back to the current directory when nothing was given. An empty
            // list therefore means wildcard arguments were given but none was a bare *, and the
            // command exits with 0.
            if (paths.Count == 0)
                return 0;

            // Keep is always set; the options below add to it.
            UndoCheckoutModifiers modifier = UndoCheckoutModifiers.Keep;

            if (cla["--symlink"] != null)
            {
                modifier |= UndoCheckoutModifiers.Symlink;
            }

            bool isSilent = cla["--silent"] != null;

            if (isSilent)
                modifier |= UndoCheckoutModifiers.Silent;

            ApplyLocalChangesOptions applyLocalOptions =
                GetApplyLocalOptions(cla);

            // -k/--keepchanges adds KeepChangedWithNoCheckout and sets TypesToApply to None, which
            // makes ApplyChanged skip ApplyChanges entirely.
            if (cla.ContainsOption("-k") || cla.ContainsOption("--keepchanges"))
            {
                modifier |= UndoCheckoutModifiers.KeepChangedWithNoCheckout;
                applyLocalOptions.TypesToApply = ChangeTypes.None;
            }

            WorkspaceInfo wkInfo = GetWorkspaceFromPath(paths[0]);

            // On a dynamic workspace, -k is rejected with an error, usage and 1.
            if (wkInfo.IsDynamic)
            {
                if ((UndoCheckoutModifiers.KeepChangedWithNoCheckout & modifier)
                            == UndoCheckoutModifiers.KeepChangedWithNoCheckout)
                {
                    notifier.NotifyError(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.UNSUPPORTED_OPTIONS_ON_DYNAMIC_WORKSPACE));

                    notifier.NotifyError(GetUsage(cla));
                    return 1;
                }
            }

            // In a deleted changeset, the paths, flags and apply types built above are all
            // replaced below.
            if (IsWorkspaceChangesetDeleted.Check(wkInfo))
            {
                // Confirmation can be skipped only when --silent and --all are both given.
                // Otherwise the user must be able to answer, which is the case with
                // --force-interactive or when input is not redirected. With none of these, a
                // message about the needed options is printed and 1 is returned.
                bool bSilentAll = isSilent && cla["--all"] != null;
                bool bForceInteractive =
                    cla["--force-interactive"] != null ||
                    IsInputRedirected == false;

                if (!bSilentAll && !bForceInteractive)
                {
                    notifier.NotifyError(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ADDITIONAL_UNDO_OPTIONS_REQUIRED_IN_DELETED_CHANGESET));
                    return 1;
                }

                // A No answer returns 0 without touching the workspace.
                if (!bSilentAll && !CliUndoDeletedChangesetChangesQuestion.AllowDiscardAll(
                        GetConsolePrinter(), GetConsoleReader()))
                {
                    return 0;
                }

                // The whole workspace root is processed with flags reset to exactly Keep and
                // Update, so Silent, Symlink and KeepChangedWithNoCheckout are not kept. Added,
                // changed and moved changes are applied.
                paths.Clear();
                paths.Add(wkInfo.ClientPath);
                modifier = UndoCheckoutModifiers.Keep | UndoCheckoutModifiers.Update;
                applyLocalOptions.TypesToApply =
                    ChangeTypes.Added | ChangeTypes.Changed | ChangeTypes.Moved;
            }

            // Returns 0 only when DoUndoCheckout reports success.
            return DoUndoCheckout(notifier, wkInfo, paths, modifier, applyLocalOptions) ? 0 : 1;
        }

        /// <summary>
        /// Paths come from the filtered positional arguments, and each wildcard argument whose
        /// pattern is exactly * adds its directory while other patterns are ignored. The current
        /// directory is added only when there are neither paths nor wildcard arguments; for
        /// example, a bare command acts on the current directory.
        /// </summary>
        public static List<string> GetUncoPaths(
            Common.CommandLineArguments cla,
            bool bProcessSymlinks)
        {
            List<string> paths = CommandLinePaths.ReadAndFilterPaths(cla, bProcessSymlinks);

            var wildCardArguments = cla.GetWildCardArguments();

            foreach (var wildCardArgument in wildCardArguments)
            {
                if (wildCardArgument.Wildcard != "*")
                    continue;

                paths.Add(CommandLinePaths.GetPath(wildCardArgument.Directory, bProcessSymlinks));
            }

            if (paths.Count > 0 || wildCardArguments.Count > 0)
                return paths;

            paths.Add(CommandLinePaths.GetPath(CurrentDirectory.Get(), bProcessSymlinks));
            return paths;
        }

        bool DoUndoCheckout(
            ICmdNotifier notifier,
            WorkspaceInfo wkInfo,
            List<string> paths,
            UndoCheckoutModifiers flags,
            ApplyLocalChangesOptions applyLocalOptions)
        {
            // Resources are acquired in this order: workspace lock, resolver swap, then
            // transaction. They are released in reverse, and the unlock sits in the outer finally
            // so it runs even when an exception escapes.
            ITransactionManager transactionManager = TransactionManager.Get();

            transactionManager.LockWorkspace(
                wkInfo, LockingOperationType.Checkout);
            try
            {
                // The previous resolver is kept so the inner finally can restore it whatever
                // happens in the transaction.
                var wkBranchResolver =
                    WorkingBranchResolverProvider.SetCustomWorkingBranchResolver(
                        wkInfo, new WorkingWithoutBranchResolver());

                try
                {
                    transactionManager.CreateMainWorkspaceTransaction(
                        wkInfo, LockingOperationType.Checkout);

                    try
                    {
                        List<string> skippedLocks;
                        // A failed apply rolls back and returns false before any checkout is
                        // undone. skippedLocks from the apply step goes to the undo step, and is
                        // null when nothing was applied.
                        if (!ApplyChanged(notifier, wkInfo, paths, applyLocalOptions, out skippedLocks))
                        {
                            transactionManager.RollbackMainWorkspaceTransaction(wkInfo);
                            return false;
                        }

                        UndoCheckoutCmdImpl undoCheckoutImpl =
                            new UndoCheckoutCmdImpl(wkInfo, notifier, null);

                        undoCheckoutImpl.UndoCheckout(paths, skippedLocks, flags);

                        transactionManager.CommitMainWorkspaceTransaction(wkInfo);
                    }
                    catch
                    {
                        // Any exception rolls the transaction back and is rethrown, so the
                        // resolver is still restored and the workspace unlocked by the finally
                        // blocks.
                        transactionManager.RollbackMainWorkspaceTransaction(wkInfo);
                        throw;
                    }
                }
                finally
                {
                    WorkingBranchResolverProvider.RestoreCustomWorkingBranchResolver(
                        wkInfo, wkBranchResolver);
                }

                // The update runs after the commit and the resolver restore, still under the
                // workspace lock.
                if (UndoCheckoutCmdImpl.IsFlagEnabled(flags, UndoCheckoutModifiers.Update))
                {
                    // When an update is not allowed, the undo still counts as success, and the
                    // error text is shown unless Silent is set.
                    if (!UndoCheckoutCmdImpl.IsAllowedUpdateOnDeletedObject(
                            wkInfo, mbMachineReadable))
                    {
                        if (!UndoCheckoutCmdImpl.IsFlagEnabled(
                                flags, UndoCheckoutModifiers.Silent))
                        {
                            notifier.NotifyError(BaseCommandsLocalization.GetString(
                                BaseCommandsLocalization.Name.CANNOT_UNDO_CHECKOUT_BECAUSE_OF_DELETED));
                        }
                        return true;
                    }

                    return UpdateWorkspace(wkInfo, flags, notifier);
                }

                return true;
            }
            finally
            {
                transactionManager.UnlockWorkspace(wkInfo);
            }
        }

        /// <summary>
        /// Quiet mirrors Silent, and success means the update result reports no errors.
        /// </summary>
        static bool UpdateWorkspace(
            WorkspaceInfo wkInfo,
            UndoCheckoutModifiers flags,
            ICmdNotifier notifier)
        {
            UpdateFlags updateFlags = UpdateFlags.None;

            if (UndoCheckoutCmdImpl.IsFlagEnabled(
                    flags, UndoCheckoutModifiers.Silent))
                updateFlags |= UpdateFlags.Quiet;

            UpdateLauncher updateLauncher =
                new UpdateLauncher(
                    wkInfo,
                    updateFlags,
                    notifier);

            IUpdateResult updateResult = updateLauncher.Launch(wkInfo.ClientPath);

            return !updateResult.HasErrors();
        }

        static ApplyLocalChangesOptions GetApplyLocalOptions(CommandLineArguments cla)
        {
            ApplyLocalChangesOptions options = ApplyLocalChangesCmd.GetApplyLocalChangesOptions(cla);

            // These two settings always override whatever the command line produced, marking the
            // options for an undo checkout.
            options.bTmpChangesToUndo = true;
            options.Operation = DependenciesOperation.UndoCheckout;

            return options;
        }

        static bool ApplyChanged(
            ICmdNotifier notifier,
            WorkspaceInfo wkInfo,
            List<string> paths,
            ApplyLocalChangesOptions options,
            out List<string> skippedLocks)
        {
            // An empty TypesToApply, as after -k, skips applying and reports success with a null
            // skippedLocks.
            if (ChangeTypesOperator.IsEmpty(options.TypesToApply))
            {
                skippedLocks = null;
                return true;
            }

            // Per-item errors are returned through errors, but only the boolean result decides the
            // outcome.
            bool bOk = ApplyChanges.Apply(
                wkInfo, paths, options, notifier,
                out skippedLocks, out List<ItemError> errors);

            return bOk;
        }

        /// <summary>
        /// -k and --keepchanges are aliases that Execute checks together.
        /// </summary>
        static List<string> GetOptions()
        {
            var options = new List<string> {
                "--symlink",
                "--silent",
                "--force-interactive",
                "-k",
                "--keepchanges"
            };

            KnownCommandOptions.ApplyLocalChanges.Add(options);
            KnownCommandOptions.MachineReadable.Add(options);
            return options;
        }
    }
}
