/*
 * Shelves chosen pending changes of a partial workspace. It validates options, reads the paths,
 * runs PartialCheckinCmdImpl.ApplyChanged, then calls PartialShelve and prints the new shelve as
 * an "sh:" spec. Errors ignored during ApplyChanged are carried forward: paths that failed to
 * check out because of locks are pruned from them, and errors ignored by the shelve itself are
 * added before everything is printed together. A progress printer runs during shelving unless
 * --silent is given, and a finally block stops it on every exit from the try block.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.Client.Commands;
using Codice.Client.Common;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.CheckIn.Progress;
using Codice.Client.GameUI.Checkin;
using Codice.Client.BaseCommands.CheckIn;

using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Mount;

namespace Codice.Client.Cm.Commands
{
    internal class PartialShelvesetCreateCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_PARTIAL_SHELVESET_CREATE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_PARTIAL_SHELVESET_CREATE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_PARTIAL_SHELVESET_CREATE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // These options are accepted along with those that ApplyLocalChanges and
            // MachineReadable append next. CheckCommandOptions rejects the rest.
            List<string> options = new List<string>{
                "--applychanged",
                "--silent",
                "--ignorefailed",
                "--symlink"
            };

            KnownCommandOptions.ApplyLocalChanges.Add(options);
            KnownCommandOptions.MachineReadable.Add(options);

            if (!CheckCommandOptions.Check(cla, options, out string rawError))
            {
                notifier.NotifyError(rawError);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            ReadMachineReadableOptions(cla);

            bool bSilent = cla["--silent"] != null;
            bool bIgnoreFailed = cla["--ignorefailed"] != null;
            bool bSymlink = cla["--symlink"] != null;
            string comment = GetComment(cla);

            // Besides the paths, this reports through bApplyChanges whether local changes should
            // be applied, which feeds the options built next.
            List<string> paths = PartialCheckinArguments.ReadPathsFromArguments(
                cla, bSymlink, out bool bApplyChanges);

            ApplyLocalChangesOptions applyLocalChangesOptions = ApplyLocalChangesOptionsFromArguments.Get(
                bApplyChanges, bSymlink, cla);
            // Failed locks are always ignored at this stage. Lock failures therefore arrive as
            // entries in ignoredErrors instead of failing ApplyChanged, and they are handled
            // below.
            applyLocalChangesOptions.bIgnoreFailedLocks = true;

            // The first path decides which workspace the command runs in.
            WorkspaceInfo wkInfo = GetWorkspaceFromPath(paths[0], true);

            PartialCheckinCmdImpl checkinCmdImpl = new PartialCheckinCmdImpl(
                notifier, wkInfo);

            List<ItemError> ignoredErrors = null;
            // When ApplyChanged fails, the command returns 1 before any progress output starts.
            if (!checkinCmdImpl.ApplyChanged(
                applyLocalChangesOptions, paths,
                out ignoredErrors))
                return 1;

            PrintCheckinProgress printCheckinProgress = new PrintCheckinProgress();

            List<ItemError> operationIgnoredErrors = null;
            try
            {
                if (!bSilent)
                {
                    NotifyRawMessage(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.ShelvingMessage),
                        "SHELVE_START"
                    );

                    printCheckinProgress.Start(
                        CheckinUploadProgressRenderBuilder.BuildCheckinUploadProgressRender(),
                        checkinCmdImpl,
                        this,
                        IsOutputRedirected,
                        wkInfo.ClientPath);
                }

                // Paths whose checkout failed with lock errors are handled apart from the rest.
                // With paths [a, b, c] where b hit a lock, a and c are shelved, [b] is passed as
                // pathsNotCheckedOut, and b's error is dropped from the printed list.
                List<string> pathsNotCheckedOut = GetPathsNotCheckedOutWithLockErrors.Get(
                    ignoredErrors);

                if (pathsNotCheckedOut != null && pathsNotCheckedOut.Count > 0)
                {
                    // The set uses PathHelper's comparer, so matching follows that comparer rather
                    // than ordinal string equality.
                    HashSet<string> localPathsHashSet = new HashSet<string>(
                        pathsNotCheckedOut,
                        PathHelper.GetPathComparer());

                    paths.RemoveAll(p => localPathsHashSet.Contains(p));
                    ignoredErrors.RemoveAll(
                        e => localPathsHashSet.Contains(e.Path));
                }

                CheckinTree checkinTree = checkinCmdImpl.PartialShelve(
                    paths,
                    comment,
                    pathsNotCheckedOut,
                    bIgnoreFailed,
                    out operationIgnoredErrors);

                // Stop is called here, in the catch blocks and again in finally, so it must
                // tolerate repeated calls.
                printCheckinProgress.Stop();

                if (checkinTree != null && !bSilent)
                {
                    CheckinNodePrinter nodePrinter = new CheckinNodePrinter(notifier);
                    nodePrinter.PrintResults(checkinTree.HeadChgTree, wkInfo);
                }

                if (checkinTree != null)
                {
                    // The created id is negated for display, so a CreatedChangesetId of -7 prints
                    // as "sh:7@repName@server".
                    PrintCreatedChangesetOrShelve.Print(checkinTree,
                        BaseCommandsLocalization.Name.Shelved,
                        "SHELVE",
                        ci => string.Format("sh:{0}@{1}@{2}",
                            -ci.CreatedChangesetId,
                            ci.RepInfo.Name,
                            Common.ResolveServer.ToDisplayString(ci.RepInfo.Server)),
                        mbMachineReadable, this);
                }

                // Errors ignored by the shelve step are appended to those kept from ApplyChanged,
                // so one list is printed.
                if (operationIgnoredErrors != null)
                    ignoredErrors.AddRange(operationIgnoredErrors);

                PrintCheckinIgnoredErrors.Print(
                    notifier, ignoredErrors, wkInfo
                );

                return 0;
            }
            catch (CheckinConflictsException ex)
            {
                printCheckinProgress.Stop();

                // Conflicts are handed to SolveCheckinConflicts and the command exits with 1
                // instead of throwing.
                SolveCheckinConflicts.Solve(notifier, wkInfo, ex);
                return 1;
            }
            catch (Common.CmClientException ex)
            {
                printCheckinProgress.Stop();

                // Only the "too many ignored errors" failure prints the collected ignored errors
                // first. Every client exception, including this one, is rethrown.
                if (ex.KeyMessage != "CHECKIN_TOO_MANY_IGNORED_ERRORS")
                    throw;

                if (operationIgnoredErrors != null)
                    ignoredErrors.AddRange(operationIgnoredErrors);

                PrintCheckinIgnoredErrors.Print(
                    notifier, ignoredErrors, wkInfo
                );
                throw;
            }
            finally
            {
                printCheckinProgress.Stop();
            }
        }
    }
}
