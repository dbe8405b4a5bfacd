/*
 * Shared helpers for the partial checkin command. ApplyLocalChangesOptionsFromArguments and
 * PartialCheckinArguments turn command-line arguments into the path list and the local-change
 * options used before the checkin. PrintCheckinProgress renders upload progress from a timer while
 * the checkin runs. The remaining static classes report the outcome: created changesets, skipped
 * errors, and conflicts handled by merging. Only PrintCheckinProgress keeps state; its Start must
 * precede Stop, and its timer thread and the caller coordinate through a lock.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.CheckIn;
using Codice.Client.BaseCommands.CheckIn.Progress;
using Codice.Client.BaseCommands.Config;
using Codice.Client.GameUI.Checkin;
using Codice.Client.Cm.Commands.CheckIn.Progress;
using Timer = System.Timers.Timer;
using Codice.LogWrapper;

namespace Codice.Client.Cm.Commands
{
    internal static class ApplyLocalChangesOptionsFromArguments
    {
        internal static ApplyLocalChangesOptions Get(
            bool forceApplyLocallyChanged,
            bool processSymlinks,
            CommandLineArguments cla)
        {
            // Starts from the generic apply-local-changes options parsed from the same arguments,
            // then layers checkin-specific settings on top.
            var options = ApplyLocalChangesCmd.GetApplyLocalChangesOptions(cla);

            // Changed items are added when the caller forces it or --applychanged is present; the
            // OR keeps any type bits already set.
            if (forceApplyLocallyChanged || cla["--applychanged"] != null)
                options.TypesToApply |= ChangeTypes.Changed;

            if (cla["--ignorefailed"] != null)
                options.bIgnoreFailedCOs = true;

            // Operation and symlink handling are set here whatever GetApplyLocalChangesOptions
            // returned.
            options.Operation = DependenciesOperation.Checkin;
            options.bProcessSymlinks = processSymlinks;

            return options;
        }
    }

    internal static class PartialCheckinArguments
    {
        internal static List<string> ReadPathsFromArguments(
            CommandLineArguments cla,
            bool bProcessSymlinks,
            out bool bForceApplyLocallyChanged)
        {
            List<string> paths = CommandLinePaths.ReadAndFilterPaths(cla, bProcessSymlinks);
            // An empty list means no path argument survived filtering; the current directory is
            // then used, so the returned list is never empty.
            bool bIsWorkingDirectoryEmpty = paths.Count == 0;

            if (bIsWorkingDirectoryEmpty)
                paths.Add(CurrentDirectory.Get());

            // True only when paths came from the command line, no wildcard arguments were given
            // and every path is an existing file. E.g. a.txt b.txt gives true; a directory or a
            // wildcard gives false; no paths gives false because the current directory was
            // substituted.
            bForceApplyLocallyChanged =
                !bIsWorkingDirectoryEmpty &&
                cla.GetWildCardArguments().Count == 0 &&
                ContainsOnlyFiles(paths);

            return paths;
        }

        static bool ContainsOnlyFiles(List<string> paths)
        {
            if (paths == null || paths.Count == 0)
                return false;

            foreach (string path in paths)
            {
                // File.Exists is false for directories and missing paths, so either one makes the
                // whole result false.
                if (!File.Exists(path))
                    return false;
            }

            return true;
        }
    }

    internal static class PrintCheckinIgnoredErrors
    {
        internal static void Print(
            ICmdNotifier cmdNotifier,
            List<ItemError> ignoredErrors,
            WorkspaceInfo wkInfo)
        {
            // Nothing at all is printed when there are no errors.
            if (ignoredErrors.Count == 0)
                return;

            // The localized template takes the path as {0} and the error message as {1}.
            string errorMessage = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.CheckinSkippedFileReason);

            foreach (ItemError error in ignoredErrors)
            {
                string path = error.Path;

                // Paths inside the workspace lose the client-path prefix and are converted with
                // WorkspacePath.ToCMFormat; other paths are shown unchanged. E.g. client path
                // C:\wk and error path C:\wk\src\a.c leave \src\a.c for conversion.
                if (PathHelper.IsContainedOn(error.Path, wkInfo.ClientPath))
                {
                    path = WorkspacePath.ToCMFormat(
                        error.Path.Substring(wkInfo.ClientPath.Length));
                }

                string message = string.Format(errorMessage,
                    path, error.Error.Message);

                // Each skipped item is both logged as a warning and sent as a raw error under the
                // ERROR key.
                mLog.Warn(message);
                cmdNotifier.NotifyRawError(message,
                    new object[] { "ERROR", message });
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Checkin");
    }

    internal class PrintCheckinProgress
    {
        internal void Start(
            CheckinUploadProgressRender progressRender,
            PartialCheckinCmdImpl partialCheckinCmdImpl,
            ICmdNotifier notifier,
            bool bIsOutputRedirected,
            string wkPath)
        {
            // Start must run before Stop or any tick, since Timer_Tick reads every field assigned
            // here.
            mCliProgress = CheckinCliProgress.BuildForPartialCheckin(progressRender, wkPath);
            partialCiCmd = partialCheckinCmdImpl;
            mNotifier = notifier;
            mbIsOutputRedirected = bIsOutputRedirected;

            mTimer = new System.Timers.Timer();
            mTimer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Tick);
            // Redirected output gets one progress line per second; an interactive console is
            // redrawn every 100 ms.
            mTimer.Interval = mbIsOutputRedirected ? 1000 : 100;
            mTimer.Start();

            // Speed and remaining-time state starts from the current time and is carried across
            // ticks.
            mProgressState = new global::Codice.Client.BaseCommands.BuildProgressSpeedAndRemainingTime
                .ProgressData(DateTime.Now);
        }

        internal void Stop()
        {
            // Returns at once if Start never ran or Stop already ran, so callers may call Stop
            // several times.
            if (mTimer == null || !mTimer.Enabled)
                return;

            // The lock pairs with the one in Timer_Tick: once mTimer is null inside it, a tick
            // still running does not write another line.
            lock (mSyncLock)
            {
                mTimer.Stop();
                mTimer.Elapsed -= new System.Timers.ElapsedEventHandler(Timer_Tick);
                mTimer = null;

                // In interactive mode the progress line was written without a newline, so an empty
                // message ends it.
                if (!mbIsOutputRedirected)
                    mNotifier.NotifyMessage(string.Empty);
            }
        }

        /// <summary>
        /// System.Timers.Timer raises this on a thread-pool thread while the checkin runs on the
        /// caller's thread.
        /// </summary>
        void Timer_Tick(object sender, EventArgs e)
        {
            // The current upload block is updated before Progress is read, so the rendered figures
            // include it.
            partialCiCmd.UpdateCurrentUploadBlock();
            CheckinProgress progress = partialCiCmd.Progress;

            string progressString = mCliProgress.GetPartialCheckinProgress(
                progress, mProgressState, mbIsOutputRedirected);

            // Redirected output gets a full STAGE message on every tick instead of an overwritten
            // line, and does not take the lock.
            if (mbIsOutputRedirected)
            {
                mNotifier.NotifyRawMessage(progressString,
                    new object[] { "STAGE", progressString });
                return;
            }

            lock (mSyncLock)
            {
                if (mTimer != null)
                    mNotifier.NotifyMessageWrite("\r" + progressString);
            }
        }

        object mSyncLock = new object();
        CheckinCliProgress mCliProgress;
        PartialCheckinCmdImpl partialCiCmd;
        ICmdNotifier mNotifier;
        System.Timers.Timer mTimer;
        bool mbIsOutputRedirected;
        global::Codice.Client.BaseCommands.BuildProgressSpeedAndRemainingTime.
            ProgressData mProgressState;
    }

    internal static class PrintCreatedChangesetOrShelve
    {
        internal static void Print(
            CheckinTree ciTree,
            BaseCommandsLocalization.Name localizationCreatedMessage,
            string rawKey,
            Func<CheckinTree, string> printObject,
            bool mbMachineReadable,
            ICmdNotifier cmdNotifier)
        {
            var sb = new System.Text.StringBuilder();

            // Entries are joined with a comma for machine-readable output and with a newline
            // otherwise.
            string separator = mbMachineReadable ?
                MACHINE_READABLE_CHANGESET_SEPARATOR :
                HUMAN_READABLE_CHANGESET_SEPARATOR;

            AppendCreatedChangesetInformation(
                ciTree,
                separator,
                printObject,
                sb);

            // The joined string ends with a separator after the last changeset.
            string createdChangesets = sb.ToString();

            // The localized message receives the list as {0}; raw output receives rawKey together
            // with the same list.
            cmdNotifier.NotifyRawMessage(
                string.Format(BaseCommandsLocalization.GetString(
                localizationCreatedMessage),
                createdChangesets),
                new object[] { rawKey, createdChangesets });
        }

        static void AppendCreatedChangesetInformation(
            CheckinTree ciTree,
            string separator,
            Func<CheckinTree, string> printObject,
            System.Text.StringBuilder sb)
        {
            // Pre-order walk: each node is written before its children, as printObject's text with
            // the node's mount spec appended. E.g. a root with children A and B in
            // machine-readable mode yields root,A,B, with a trailing comma.
            string ciInfo = printObject(ciTree);

            sb.AppendFormat("{0}{1}",
                ChangesetMountSpec.AppendMountSpec(ciInfo, ciTree.Mount),
                separator);

            if (!ciTree.HasChildren)
                return;

            foreach (CheckinTree child in ciTree.Children)
                AppendCreatedChangesetInformation(child, separator, printObject, sb);
        }

        static readonly string MACHINE_READABLE_CHANGESET_SEPARATOR = ",";
        static readonly string HUMAN_READABLE_CHANGESET_SEPARATOR = Environment.NewLine;
    }

    internal static class SolveCheckinConflicts
    {
        internal static void Solve(
            ICmdNotifier cmd,
            WorkspaceInfo wkInfo,
            CheckinConflictsException ex)
        {
            // Every conflict description is reported first, as a CONFLICT raw message.
            foreach (CheckinConflict conflict in ex.Conflicts)
                cmd.NotifyRawMessage(conflict.Description,
                    new object[] { "CONFLICT", conflict.Description });

            // One file type checker is built and reused for all file conflicts.
            FileTypeChecker conflictsFileTypeChecker = new FileTypeChecker(
                GlobalConfig.Instance, wkInfo, true);

            foreach (var fileConflict in ex.FileConflicts)
            {
                // The conflict's CM path is mapped to a local path under the workspace root, using
                // the platform directory separator.
                string fileConflictWkPath = WorkspacePath.GetWorkspacePathFromCmPath(
                    wkInfo.ClientPath, fileConflict.CmPath,
                    Path.DirectorySeparatorChar);

                // Each file conflict is merged keeping the source contribution.
                MergeGluonFileConflict.Merge(
                    wkInfo,
                    MergeContributorType.KeepSource,
                    fileConflict,
                    fileConflictWkPath,
                    conflictsFileTypeChecker,
                    null);
            }
        }
    }
}
