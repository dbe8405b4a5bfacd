/*
 * Lists workspaces one formatted line each: the regular ones, or the cloud drive ones with
 * --clouddrive. A --format template uses named keywords that TranslateWorkspaceFormat rewrites
 * into composite-format indexes 0 to 4, which match the arguments passed to string.Format. Without
 * --format, a default template pads the workspace spec to the longest spec in the list.
 * GetMaxWkNameLength measures that width with the same GetWkSpec used for output.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Cm.Commands
{
    internal class WorkspaceListCmd : BaseConsoleCmd
    {
        /// <summary>
        /// Formatting this once with the column width leaves the doubled braces as single ones. A
        /// width of 20 gives "{4,-20} {2}": the spec left-aligned in 20 characters, a space, then
        /// the client path.
        /// </summary>
        const string DEFAULT_FORMAT = "{{4,-{0}}} {{2}}";
        const string TAB_KEYWORD = "tab";
        const string NEW_LINE_KEYWORD = "newline";
        const string WK_NAME_KEYWORD = "wkname";
        const string CLIENT_MACHINE_KEYWORD = "machine";
        const string CLIENT_PATH_KEYWORD = "path";
        const string WK_ID_KEYWORD = "wkid";
        const string WK_SPEC_KEYWORD = "wkspec";

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_WORKSPACE_LIST");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_WORKSPACE_LIST");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_WORKSPACE_LIST");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            List<string> knownOptions = new List<string>()
            {
                "--format",
                "--clouddrive"
            };

            // The machine-readable option names are added to the accepted list before the check,
            // and their values are read right after it.
            KnownCommandOptions.MachineReadable.Add(knownOptions);

            if (!CheckCommandOptions.Check(cla, knownOptions, out var invalidOpt))
            {
                cmdNotifier.NotifyError(invalidOpt);
                return 1;
            }

            ReadMachineReadableOptions(cla);

            IWorkspaceHandler workspaceHandler = CmConnection.Get().GetWorkspaceHandler();

            // Perform the actual query
            WorkspaceInfo[] workspaces =
                cla["--clouddrive"] != null ?
                    CmConnection.Get().GetCloudDriveWorkspaceHandler().GetCloudDriveWorkspaceList().ToArray() :
                    CmConnection.Get().GetWorkspaceHandler().GetWorkspaceList();

            var bUseDefaultFormat = false;

            string repFormat = cla["--format"];
            if (repFormat == null)
            {
                bUseDefaultFormat = true;
                repFormat = string.Format(
                    DEFAULT_FORMAT, GetMaxWkNameLength(workspaces));
            }

            // A null list still exits with 0. The message appears only with the default format, so
            // output with a custom format stays empty.
            if (workspaces == null)
            {
                if (bUseDefaultFormat)
                {
                    cmdNotifier.NotifyRawError(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.NonWkError));
                }

                return 0;
            }

            foreach (WorkspaceInfo workspace in workspaces)
            {
                // Null entries are skipped here as in GetMaxWkNameLength, so they neither print
                // nor widen the column.
                if (workspace == null)
                {
                    continue;
                }

                string format = TranslateWorkspaceFormat(repFormat);
                cmdNotifier.NotifyRawMessage(
                    string.Format(
                        format,
                        workspace.Name,
                        CmEnvironment.MachineName,
                        workspace.ClientPath,
                        workspace.Id,
                        GetWkSpec(workspace)),
                    workspace.Name,
                    workspace.ClientPath,
                    CmEnvironment.MachineName,
                    workspace.Id);
            }

            return 0;
        }

        /// <summary>
        /// The machine name comes from CmEnvironment for every row, so a workspace "main" on
        /// machine "box1" gives "main@box1".
        /// </summary>
        string GetWkSpec(WorkspaceInfo wkInfo)
        {
            // Always use the machine name as qualifier (don't use the DNS)
            return string.Format("{0}@{1}",
                wkInfo.Name, CmEnvironment.MachineName);
        }

        int GetMaxWkNameLength(WorkspaceInfo[] list)
        {
            if (list == null)
                return 0;

            int maxLength = 0;

            foreach (WorkspaceInfo wk in list)
            {
                if (wk == null)
                {
                    continue;
                }

                maxLength = Math.Max(maxLength, GetWkSpec(wk).Length);
            }

            return maxLength;
        }

        /// <summary>
        /// Keywords are matched by their opening brace only, so width and format suffixes carry
        /// over: "{wkname,-10}" becomes "{0,-10}". {tab} and {newline} are replaced whole, before
        /// the others. A null or empty template gives an empty format.
        /// </summary>
        string TranslateWorkspaceFormat(string repFormat)
        {
            if (string.IsNullOrEmpty(repFormat))
                return string.Empty;

            return repFormat
                .Replace(string.Format("{{{0}}}", TAB_KEYWORD), "\t")
                .Replace(string.Format("{{{0}}}", NEW_LINE_KEYWORD), Environment.NewLine)
                .Replace(string.Format("{{{0}", WK_NAME_KEYWORD), "{0")
                .Replace(string.Format("{{{0}", CLIENT_MACHINE_KEYWORD), "{1")
                .Replace(string.Format("{{{0}", CLIENT_PATH_KEYWORD), "{2")
                .Replace(string.Format("{{{0}", WK_ID_KEYWORD), "{3")
                .Replace(string.Format("{{{0}", WK_SPEC_KEYWORD), "{4");
        }
    }
}
