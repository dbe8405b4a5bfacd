/*
 * Updates a partial workspace for the given paths, or only collects incoming changes, optionally
 * targeting one changeset. Results are reported as progress lines, an optional text report, errors
 * and optional XML. Work runs through PartialUpdateCmdImpl, whose Progress object is shared with
 * the nested UpdateProgressNotifier. A one-second timer prints the current stage and file from
 * that object while the work runs, and PrintReport and PrintErrors read the same object
 * afterwards. The exit code is 0 only when Progress holds no error messages. For XML, per-mount
 * out-of-date items are flattened into UpdatedItems with workspace paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.GameUI.Update;

using Codice.CM.Common;
using Codice.Client.BaseCommands.Update;
using Codice.CM.Common.Update.Partial;
using Codice.CM.Common.Merge;
using System.Text;

namespace Codice.Client.Cm.Commands
{
    internal class PartialUpdateCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_PARTIAL_UPDATE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_PARTIAL_UPDATE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_PARTIAL_UPDATE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            List<string> options = new List<string>{
                "--silent",
                "--report",
                "--changeset",
                "--dontmerge",
                "--incoming",
                "--xml",
                "--encoding"};

            KnownCommandOptions.MachineReadable.Add(options);

            if (!CheckCommandOptions.Check(cla, options, out string rawError))
            {
                notifier.NotifyError(rawError);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            WorkspaceInfo wkInfo = GetCurrentWorkspace(true);

            bool bXml = cla["--xml"] != null;
            // XML output implies silent, which also turns off --report on the next line, so no
            // stage or report lines mix with the XML.
            bool bSilent = cla["--silent"] != null | bXml;
            bool bReport = cla["--report"] != null && !bSilent;
            // Merging is on unless --dontmerge is given.
            bool bMerge = cla["--dontmerge"] == null;

            ReadMachineReadableOptions(cla);

            UpgradeWorkspaceMetadataAfterOrgUnification.UpgradeIfNeeded(wkInfo);

            PartialUpdateCmdImpl updateImpl = new PartialUpdateCmdImpl(notifier);

            UpdateProgressNotifier progressNotifier = new UpdateProgressNotifier(
                this, updateImpl.Progress, wkInfo.ClientPath);

            // The stage message and timer start only when not silent; the finally block stops the
            // timer under the same condition.
            if (!bSilent)
            {
                string stage = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Updating);
                notifier.NotifyRawMessage(stage, "STAGE", stage);
                progressNotifier.Start();
            }

            try
            {
                List<string> paths = CommandLinePaths.ReadPaths(cla, false);

                List<OutOfDateItemsByMount> outOfDateItems;

                // --incoming takes precedence over --changeset and only collects incoming changes.
                // Otherwise the update goes to the latest state, or to the changeset from
                // --changeset when that option is present.
                if (cla["--incoming"] != null)
                    outOfDateItems = updateImpl.RunIncomingChanges(
                        wkInfo, paths);
                else
                {
                    if (cla["--changeset"] == null)
                        outOfDateItems = updateImpl.PartialUpdate(
                            wkInfo, paths, bMerge);
                    else
                        outOfDateItems = updateImpl.PartialUpdateToChangeset(
                            wkInfo, paths, GetCsetNumber(cla["--changeset"]), bMerge);
                }

                // PrintXML does nothing when GetXmlOutputConfig returns null.
                if (bXml)
                    PrintXML(outOfDateItems, GetXmlOutputConfig(cla), wkInfo.ClientPath);

                if (bReport)
                    progressNotifier.PrintReport(updateImpl.Progress);

                if (updateImpl.Progress.ErrorMessages.Count == 0)
                    return 0;

                progressNotifier.PrintErrors(updateImpl.Progress.ErrorMessages, notifier);
                return 1;
            }
            finally
            {
                if (!bSilent)
                    progressNotifier.Stop();
            }
        }

        /// <summary>
        /// An optional, case-sensitive "cs:" prefix is stripped before parsing, so "cs:42" and "42"
        /// both yield 42. Non-numeric text such as "cs:abc" makes int.Parse throw FormatException,
        /// and too large a number throws OverflowException.
        /// </summary>
        static int GetCsetNumber(string csetString)
        {
            if (csetString.StartsWith("cs:"))
                csetString = csetString.Substring("cs:".Length);
            return int.Parse(csetString);
        }

        /// <summary>
        /// Within each mount, items are added in the order added, changed, deleted, moved, with CM
        /// paths converted to workspace paths using the platform separator. Moved entries carry the
        /// destination path first and the source path second.
        /// </summary>
        static UpdatedItems GetUpdatedItemsForSerialization(
            List<OutOfDateItemsByMount> outOfDateItems, string wkPath)
        {
            UpdatedItems result = new UpdatedItems();
            foreach (OutOfDateItemsByMount item in outOfDateItems)
            {
                foreach (DiffChanged diff in item.Added)
                    result.List.Add(new UpdatedItem(
                        WorkspacePath.GetWorkspacePathFromCmPath(
                                    wkPath, diff.Path, System.IO.Path.DirectorySeparatorChar),
                                diff.RevInfo,
                                UpdatedItem.Type.Added));

                foreach (DiffChanged diff in item.Changed)
                    result.List.Add(new UpdatedItem(
                        WorkspacePath.GetWorkspacePathFromCmPath(
                                    wkPath, diff.Path, System.IO.Path.DirectorySeparatorChar),
                                diff.RevInfo,
                                UpdatedItem.Type.Changed));

                foreach (DiffChanged diff in item.Deleted)
                    result.List.Add(new UpdatedItem(
                        WorkspacePath.GetWorkspacePathFromCmPath(
                                    wkPath, diff.Path, System.IO.Path.DirectorySeparatorChar),
                                diff.RevInfo,
                                UpdatedItem.Type.Deleted));

                foreach (DiffMoved diff in item.Moved)
                    result.List.Add(new UpdatedItem(
                        WorkspacePath.GetWorkspacePathFromCmPath(
                                    wkPath, diff.DstPath, System.IO.Path.DirectorySeparatorChar),
                        WorkspacePath.GetWorkspacePathFromCmPath(
                                    wkPath, diff.SrcPath, System.IO.Path.DirectorySeparatorChar),
                                diff.RevInfo,
                                UpdatedItem.Type.Moved));
            }

            return result;
        }

        internal static void PrintXML(
            List<OutOfDateItemsByMount> outOfDateItems,
            XmlOutputConfig xmlConfig,
            string wkPath)
        {
            if (xmlConfig == null)
                return;

            UpdatedItems updatedItems = GetUpdatedItemsForSerialization(outOfDateItems, wkPath);
            XmlOutputSerializer.Serialize(xmlConfig, updatedItems);
        }
        /// <summary>
        /// Prints progress from an UpdateProgress on a timer and, when asked, its collected items
        /// and errors. System.Timers.Timer raises Elapsed on a thread-pool thread, so Timer_Tick
        /// reads the progress while the update is still writing it. Stop is harmless before Start
        /// because of the null check.
        /// </summary>
        internal class UpdateProgressNotifier
        {
            System.Timers.Timer mTimer;

            readonly ICmdNotifier mNotifier;
            readonly UpdateProgress mProgress;
            readonly string mWkPath;

            internal UpdateProgressNotifier(
                ICmdNotifier notifier,
                UpdateProgress progress,
                string wkPath)
            {
                mNotifier = notifier;
                mProgress = progress;
                mWkPath = wkPath;
            }

            internal void Start()
            {
                // Each Start creates a new timer that ticks every 1000 ms.
                mTimer = new System.Timers.Timer();
                mTimer.Interval = 1000f;
                mTimer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Tick);
                mTimer.Start();
            }

            internal void Stop()
            {
                if (mTimer == null)
                    return;

                mTimer.Stop();
                // Removing a freshly built delegate works because delegates compare equal when
                // target and method match.
                mTimer.Elapsed -= new System.Timers.ElapsedEventHandler(Timer_Tick);
            }

            void Timer_Tick(object sender, System.EventArgs e)
            {
                // With no current file only the stage is printed. Otherwise the line reads "stage
                // - file", with the file converted to a CM path relative to the workspace.
                string stage = UpdateProgressRender.GetProgressString(mProgress);

                if (string.IsNullOrEmpty(mProgress.CurrentFile))
                {
                    mNotifier.NotifyRawMessage(
                        stage,
                        "STAGE", stage);
                    return;
                }

                string currentFile = WorkspacePath.CmPathFromWorkspacePath(
                    mProgress.CurrentFile, mWkPath);

                mNotifier.NotifyRawMessage(
                    string.Format("{0} - {1}", stage, currentFile),
                    "STAGE", stage, currentFile);
            }

            /// <summary>
            /// Report lines come in the order added "AD", changed "CH", moved "MV", deleted "DE",
            /// each a code followed by the path.
            /// </summary>
            internal void PrintReport(UpdateProgress updateProgress)
            {
                PrintActionList(updateProgress.AddedItems, "AD");
                PrintActionList(updateProgress.ChangedItems, "CH");
                PrintMoved(updateProgress.MovedItems);
                PrintActionList(updateProgress.DeletedItems, "DE");
            }

            void PrintActionList(
                IEnumerable<UpdateProgress.UpdatedItem> items,
                string code)
            {
                foreach (string item in items.Select(i => i.Path))
                    mNotifier.NotifyRawMessage(
                        string.Format("{0} {1}", code, item),
                        code, item);
            }

            /// <summary>
            /// Each move prints as "MV source -&gt; destination", with both paths also passed as
            /// separate fields.
            /// </summary>
            void PrintMoved(List<UpdateProgress.UpdatedMovedItem> movedItems)
            {
                foreach (UpdateProgress.UpdatedMovedItem movedItem in movedItems)
                    mNotifier.NotifyRawMessage(
                        string.Format("MV {0} -> {1}", movedItem.SrcPath, movedItem.DstPath),
                        "MV", movedItem.SrcPath, movedItem.DstPath);
            }

            /// <summary>
            /// Errors go to the notifier passed in, not to mNotifier; a null or empty list prints
            /// nothing.
            /// </summary>
            internal void PrintErrors(List<ErrorMessage> errors, ICmdNotifier notifier)
            {
                if (errors == null || errors.Count == 0)
                    return;

                foreach (ErrorMessage errorMessage in errors)
                    notifier.NotifyRawError(
                        errorMessage.Error,
                        "ERROR", errorMessage.Error);
            }
        }
    }
}
