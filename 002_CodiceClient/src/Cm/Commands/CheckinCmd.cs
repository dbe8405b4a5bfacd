/*
 * Runs a checkin from the console. The workspace is resolved from the first given path, or from
 * the current workspace when no path is given, and local changes may be applied first. The checkin
 * itself runs on a worker thread while this thread polls its status for progress output. A
 * merge-needed error can trigger incoming changes and a synchronous retry when --update is set,
 * and an empty checkin can succeed quietly with --dontfailifempty. Afterwards CheckinNodePrinter
 * lists the changed tree, the created changesets are printed, the issue-tracker extension runs,
 * and any after-checkin trigger exception is rethrown. The mbSilent field, set during Execute,
 * mutes NotifyMessage, NotifyError and the progress bar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Linq;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.CheckIn;
using Codice.Client.BaseCommands.Config;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Client.IssueTracker;

using CheckinStatus = Codice.Client.Commands.CheckIn.CheckinStatus;
using CheckinCliProgress = Codice.Client.Cm.Commands.CheckIn.Progress.CheckinCliProgress;
using CheckinGenericOperation = Codice.Client.BaseCommands.CheckIn.CheckinGenericOperation;
using CheckinOperation = Codice.Client.BaseCommands.CheckIn.CheckinOperation;
using CheckinNodePrinter = Codice.Client.Cm.Commands.CheckinNodePrinter;
using IncomingChangesCmd = Codice.Client.Cm.Commands.Merge.IncomingChangesCmd;
using IssueTrackerExtensionCache = Codice.Client.BaseCommands.IssueTrackerExtensionCache;
using OperationExtensionManager = Codice.Client.BaseCommands.OperationExtensionManager;
using Console = System.Console;

namespace Codice.Client.Cm.Commands
{
    class CheckinCmd : BaseConsoleCmd
    {
        /// <summary>
        /// PrintCreatedChangeset joins changesets with this separator in machine-readable output
        /// and with a newline otherwise.
        /// </summary>
        private const string MACHINE_READABLE_CHANGESET_SEPARATOR = ",";
        private static readonly string HUMAN_READABLE_CHANGESET_SEPARATOR = Environment.NewLine;

        protected override string DoGetDescription() { return CmHelpLocalization.GetString("CMD_DESCRIPTION_CHECKIN"); }
        protected override string DoGetUsage() { return CmHelpLocalization.GetString("CMD_USAGE_CHECKIN"); }
        protected override string DoGetHelp() { return CmHelpLocalization.GetString("CMD_HELP_CHECKIN"); }

        /// <summary>
        /// Both notify overrides drop output once mbSilent is set by --silent.
        /// </summary>
        public override void NotifyMessage(string msg, bool isMachineReadable)
        {
            if (mbSilent)
                return;
            base.NotifyMessage(msg, isMachineReadable);
        }

        public override void NotifyError(string msg, bool isMachineReadable)
        {
            if (mbSilent)
                return;
            base.NotifyError(msg, isMachineReadable);
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string error;
            if (!CheckCommandOptions.Check(cla, GetOptions(), out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            bool bNoShowChangeset = cla["--noshowchangeset"] != null;
            string comment = GetComment(cla);
            bool bProcessSymlinks = cla["--symlink"] != null;
            bool bMergeIncoming = cla["--update"] != null;
            List<string> paths = CommandLinePaths.ReadAndFilterPaths(
                cla, bProcessSymlinks);

            // With no paths the current workspace root becomes the single path, and the
            // IntelliCheckinOperation flag is added below.
            bool bUseCurrentWorkspace = paths.Count == 0;
            WorkspaceInfo wkInfo;
            if (bUseCurrentWorkspace)
            {
                wkInfo = GetCurrentWorkspace(false);
                paths.Add(wkInfo.ClientPath);
            }
            else
            {
                // The workspace is taken from the first path only, so all listed paths are handled
                // against that workspace.
                wkInfo = GetWorkspaceFromPath(paths[0]);
            }

            UpgradeWorkspaceMetadataAfterOrgUnification.UpgradeIfNeeded(wkInfo);

            // Locally changed files are applied automatically only for explicit, non-wildcard
            // paths that are all existing files. For example, "ci a.txt b.txt" with both files
            // present sets it, while a directory path or no path leaves it false.
            bool bForceApplyLocallyChanged = !bUseCurrentWorkspace &&
                cla.GetWildCardArguments().Count == 0 &&
                ContainsOnlyFiles(paths);

            // This runs before mbSilent is read, so notifications raised while applying changes
            // are not muted by --silent; a false result ends the command with 1.
            if (!ApplyChanged(bForceApplyLocallyChanged, bProcessSymlinks,
                cla, paths, notifier))
            {
                return 1;
            }

            mbSilent = cla["--silent"] != null;

            ReadMachineReadableOptions(cla);

            if (cla["--noinfo"] == null)
            {
                notifier.NotifyRawMessage(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CI_START), "CI_START");
            }

            string ciDate = cla["--date"];
            string ciDateFormat = cla["--dateformat"];

            CheckinParams ciParams = new CheckinParams();
            try
            {
                // A missing --date yields DateTime.MinValue, and a date that fails to parse is
                // rethrown as a client exception carrying both the date and format arguments.
                ciParams.time = GetCheckinDate(ciDate, ciDateFormat);
            }
            catch (FormatException ex)
            {
                throw new CmClientException(ex, "INCORRECT_CI_DATE_FORMAT", ciDate, ciDateFormat);
            }

            ciParams.paths = paths.ToArray();
            ciParams.comment = comment;
            // Directory children are always included, and the flags below are ORed onto that base.
            ciParams.flags = CheckinFlags.CheckinDirectoryChildren;

            if (cla["--nchk"] != null)
                ciParams.flags |= CheckinFlags.DisableCheckinTriggers;
            if (bProcessSymlinks)
                ciParams.flags |= CheckinFlags.ProcessSymlinks;

            if (bUseCurrentWorkspace)
                ciParams.flags |= CheckinFlags.IntelliCheckinOperation;

            // The argument list is cleared once the paths have been copied into ciParams.
            cla.ClearArguments();

            CheckinResult result = null;
            try
            {
                result = RunCheckin(wkInfo, notifier, ciParams);
            }
            catch (CmClientMergeNeededException cmex)
            {
                // A merge-needed error is reported with its changesets, repository, server and
                // mount path, and the command returns 1. This happens unless --update was given
                // and the incoming-changes merge succeeded.
                if (!bMergeIncoming ||
                    !TryLaunchIncomingChanges(notifier, paths, cmex))
                {
                    NotifyMergeNeededException(notifier, cmex);
                    return 1;
                }

                // After a successful merge the same path list is checked in again, synchronously
                // and without the progress loop.
                ciParams.paths = paths.ToArray();
                result = RetryCheckin(wkInfo, notifier, ciParams);
            }
            catch (CheckinGenericOperation.EmptyCheckinException emptyCheckinEx)
            {
                // Without --dontfailifempty the empty-checkin exception propagates; with it, the
                // current changeset spec is reported and the command succeeds.
                if (cla["--dontfailifempty"] == null)
                    throw;
                notifier.NotifyRawMessage(emptyCheckinEx.CurrentCsetSpec, "CHANGESET", emptyCheckinEx.CurrentCsetSpec);
                return 0;
            }

            // A null result or one without a changed tree is reported as no changes applied.
            // Created changesets are still printed, since PrintCreatedChangeset accepts a null
            // result.
            if (result == null || result.ChangedTree == null)
            {
                notifier.NotifyRawMessage(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.CI_NO_CHANGES_APPLIED), "NO_CHANGES_APPLIED");

                PrintCreatedChangeset(notifier, bNoShowChangeset, result);
                return 0;
            }

            if (!mbSilent)
            {
                CheckinNodePrinter printer = new CheckinNodePrinter(notifier);
                printer.PrintResults(result.ChangedTree, result.wkInfo);
            }

            PrintCreatedChangeset(notifier, bNoShowChangeset, result);

            // The issue-tracker extension is only invoked when the checkin produced workspace tree
            // nodes.
            if (result.WkTreeNodes != null && result.WkTreeNodes.Length > 0)
                OperationExtensionManager.Checkin(IssueTrackerExtensionCache.GetIssueTracker(
                    GlobalConfig.Instance, result.wkInfo), result, comment, null, out error);

            if (!string.IsNullOrEmpty(error))
                Console.Error.WriteLine(error);

            // The trigger exception is thrown only after results and changesets are printed, so
            // the output is shown but the command still fails.
            if (result.AfterServerCheckInTriggerException != null)
            {
                throw result.AfterServerCheckInTriggerException;
            }

            return 0;
        }

        /// <summary>
        /// Starts the checkin on a worker thread and polls it every 100 ms until it ends.
        /// Redirected output gets a text stage line at most every 5 seconds, and interactive output
        /// gets a progress bar redrawn in place. The CheckinOperation receives the notifier only
        /// when output is redirected. An exception caught on the worker is rethrown here after the
        /// final progress and the empty STAGE message.
        /// </summary>
        CheckinResult RunCheckin(
            WorkspaceInfo wkInfo,
            ICmdNotifier notifier,
            CheckinParams ciParams)
        {
            ICheckinOperation checkinOp = IsOutputRedirected ?
                new CheckinOperation(notifier) :
                new CheckinOperation(null);

            CheckinThread checkinThread = new CheckinThread(wkInfo, checkinOp);
            Thread thread = new Thread(checkinThread.Run);
            thread.Start(ciParams);

            CheckinCliProgress checkinProgress = CheckinCliProgress.BuildForCheckin();

            // Starting the timer 8000 ms in the past makes the first redirected stage report pass
            // the 5000 ms check at once. For example, at tick T the difference is T-(T-8000)=8000,
            // which is at least 5000. Later reports then wait 5 seconds each.
            int iSleepTime = Environment.TickCount - 8000;

            while (thread.IsAlive)
            {
                // Join both waits up to 100 ms and detects completion, so the loop exits as soon
                // as the worker finishes.
                if (thread.Join(100))
                    break;

                CheckinStatus checkinStatus = checkinOp.GetCheckinStatus();

                // No status yet, or a status still at Started, produces no output.
                if (checkinStatus == null)
                    continue;

                if (checkinStatus.Status == EnumCheckinStatus.Started)
                    continue;

                if (IsOutputRedirected)
                {
                    if ((Environment.TickCount - iSleepTime) < 5000)
                        continue;

                    iSleepTime = Environment.TickCount;

                    string stageText = checkinProgress.GetCheckinProgress(
                        checkinStatus, IsOutputRedirected);
                    notifier.NotifyRawMessage(stageText, "STAGE", stageText);
                    continue;
                }

                ShowProgressBar(checkinProgress.GetCheckinProgress(
                    checkinStatus, IsOutputRedirected));
            }

            // One last progress update after the worker ends shows the final state of the checkin.
            ShowProgressBar(checkinProgress.GetCheckinProgress(
                checkinOp.GetCheckinStatus(), IsOutputRedirected));

            // An empty STAGE message follows every run, marking the end of the stage reports.
            notifier.NotifyRawMessage(string.Empty, "STAGE", string.Empty);

            if (checkinThread.GetException() != null)
                throw checkinThread.GetException();

            return checkinThread.GetCheckinResult();
        }

        /// <summary>
        /// Draws the progress text over the current console line using a carriage return; nothing
        /// is drawn in silent, machine-readable or redirected mode.
        /// </summary>
        void ShowProgressBar(string progressText)
        {
            if (mbSilent || mbMachineReadable)
                return;

            if (IsOutputRedirected)
                return;

            GetConsolePrinter().Write(
                "\r" + progressText);
        }

        /// <summary>
        /// Without a format, DateTime.Parse uses the current culture. With a format, ParseExact
        /// requires the exact pattern under the invariant culture. Either can throw
        /// FormatException, which Execute wraps.
        /// </summary>
        DateTime GetCheckinDate(string dateArg, string dateFormatArg)
        {
            if (string.IsNullOrEmpty(dateArg))
                return DateTime.MinValue;

            if (string.IsNullOrEmpty(dateFormatArg))
                return DateTime.Parse(dateArg);

            return DateTime.ParseExact(dateArg, dateFormatArg, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns false for an empty list or as soon as one path is not an existing file, so
        /// directories and missing paths both disqualify the list.
        /// </summary>
        static bool ContainsOnlyFiles(List<string> paths)
        {
            if (paths.Count == 0)
                return false;

            foreach (string path in paths)
            {
                if (!File.Exists(path))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true without doing anything when there are no paths or no change types to apply;
        /// otherwise it returns the result of ApplyChanges.Apply for the workspace of the first
        /// path.
        /// </summary>
        bool ApplyChanged(
            bool bForceApplyLocallyChanged,
            bool bProcessSymlinks,
            CommandLineArguments cla,
            List<string> paths,
            ICmdNotifier notifier)
        {
            if (paths == null || paths.Count == 0)
                return true;

            ApplyLocalChangesOptions options = GetApplyLocalChangesOptions(
                bForceApplyLocallyChanged, bProcessSymlinks, cla);

            if (Codice.CM.Common.ChangeTypesOperator.IsEmpty(options.TypesToApply))
                return true;

            List<string> appliedChanges;
            List<Codice.CM.Common.ItemError> errors;

            return ApplyChanges.Apply(GetWorkspaceFromPath(paths[0]), paths,
                options, notifier, out appliedChanges, out errors);
        }

        /// <summary>
        /// Starts from the options that the apply-local-changes command parses, then adds Changed
        /// when forced or when --applychanged is set, and Private when --private is set. It also
        /// marks the operation as a checkin.
        /// </summary>
        static ApplyLocalChangesOptions GetApplyLocalChangesOptions(
            bool bForceApplyLocallyChanged,
            bool processSymlinks,
            CommandLineArguments cla)
        {
            ApplyLocalChangesOptions result =
                ApplyLocalChangesCmd.GetApplyLocalChangesOptions(cla);

            if (bForceApplyLocallyChanged || cla["--applychanged"] != null)
                result.TypesToApply |= Codice.CM.Common.ChangeTypes.Changed;

            if (cla["--private"] != null)
                result.TypesToApply |= Codice.CM.Common.ChangeTypes.Private;

            result.Operation = DependenciesOperation.Checkin;
            result.bProcessSymlinks = processSymlinks;

            return result;
        }

        /// <summary>
        /// Splits on '\n' and drops empty entries; null or empty input gives null. For example,
        /// "cs:1\ncs:2\n" yields ["cs:1","cs:2"]. A '\r' before a newline stays attached to its
        /// entry.
        /// </summary>
        public static string[] GetCreatedChangesets(string createdChangesetInfo)
        {
            if (string.IsNullOrEmpty(createdChangesetInfo))
                return null;

            string[] changesets = createdChangesetInfo.Split("\n".ToCharArray());

            if (changesets.Length == 0)
                return null;

            return changesets.Where(s => !string.IsNullOrEmpty(s)).ToArray();
        }

        /// <summary>
        /// Only a merge needed at the workspace root mount is handled, by running incoming changes
        /// between the exception's source and destination changesets with default resolution
        /// options. A CmClientException during the merge returns false, so the caller reports the
        /// original merge-needed error. Other exceptions propagate.
        /// </summary>
        bool TryLaunchIncomingChanges(
            ICmdNotifier notifier, List<string> paths, CmClientMergeNeededException ex)
        {
            if (!ex.Mount.IsWorkspaceRoot)
                return false;

            WorkspaceInfo wkInfo = GetWorkspaceFromPath(paths[0]);

            try
            {
                IncomingChangesCmd.RunFromCsets(
                    wkInfo,
                    ex.Mount,
                    ex.SrcCset,
                    ex.DstCset,
                    notifier,
                    GetConsoleReader(),
                    IncomingChangesCmd.BuildDefaultResolutionOptions());

                return true;
            }
            catch (CmClientException)
            {
                return false;
            }
        }

        static void NotifyMergeNeededException(ICmdNotifier notifier, CmClientMergeNeededException cmex)
        {
            notifier.NotifyRawError(cmex.Message,
                cmex.KeyMessage, cmex.Message, cmex.SrcCset, cmex.DstCset,
                cmex.Mount.RepSpec.Name,
                ResolveServer.ToDisplayString(cmex.Mount.RepSpec.Server),
                cmex.Mount.MountPath);
        }

        /// <summary>
        /// Runs on the calling thread with the notifier attached, so the retry shows no progress
        /// bar or stage messages.
        /// </summary>
        CheckinResult RetryCheckin(
            WorkspaceInfo wkInfo, ICmdNotifier notifier, CheckinParams ciParams)
        {
            CheckinOperation checkinOp = new CheckinOperation(notifier);
            return checkinOp.Run(wkInfo, ciParams);
        }

        /// <summary>
        /// Lists the checkin's own options plus the apply-local-changes and machine-readable
        /// options, which together form the set CheckCommandOptions accepts.
        /// </summary>
        static List<string> GetOptions()
        {
            List<string> options = new List<string>
            {
                "--noshowchangeset", "--nchk", "--noinfo", "--silent",
                "--symlink", "--applychanged", "--update",
                "--date", "--dateformat", "--dontfailifempty", "--private"
            };

            KnownCommandOptions.ApplyLocalChanges.Add(options);
            KnownCommandOptions.MachineReadable.Add(options);

            return options;
        }

        /// <summary>
        /// Prints nothing for a null result, for --noshowchangeset or when no changeset was
        /// created. Two changesets cs:5 and cs:6 print as "cs:5,cs:6" in machine-readable mode and
        /// on separate lines otherwise.
        /// </summary>
        void PrintCreatedChangeset(
            ICmdNotifier notifier,
            bool bNoShowChangeset,
            CheckinResult ciresult)
        {
            if (ciresult == null ||
                bNoShowChangeset ||
                ciresult.CreatedChangesets.Count == 0)
            {
                return;
            }

            string separator = mbMachineReadable ?
                MACHINE_READABLE_CHANGESET_SEPARATOR :
                HUMAN_READABLE_CHANGESET_SEPARATOR;

            string changesets = string.Join(separator, ciresult.CreatedChangesets.ToArray());

            notifier.NotifyRawMessage(
                    string.Format(
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CI_CREATED_CHANGESET_INFO),
                        changesets), "CHANGESET", changesets);
        }

        bool mbSilent = false;

        /// <summary>
        /// Carries the outcome of a checkin run on a worker thread. RunCheckin reads the result and
        /// exception only after the thread has ended.
        /// </summary>
        class CheckinThread
        {
            internal CheckinThread(WorkspaceInfo wkInfo, ICheckinOperation op)
            {
                mWkInfo = wkInfo;
                mCheckinOperation = op;
            }

            /// <summary>
            /// The `as` cast turns anything other than CheckinParams into null. Every exception is
            /// stored rather than thrown, so it never escapes the worker thread.
            /// </summary>
            internal void Run(object ciParams)
            {
                try
                {
                    mCheckinResult = mCheckinOperation.Run(mWkInfo, ciParams as CheckinParams);
                }
                catch (Exception e)
                {
                    mException = e;
                }
            }

            internal Exception GetException()
            {
                return mException;
            }

            internal CheckinResult GetCheckinResult()
            {
                return mCheckinResult;
            }

            WorkspaceInfo mWkInfo;
            ICheckinOperation mCheckinOperation;
            CheckinResult mCheckinResult;
            Exception mException;
        }
    }
}
