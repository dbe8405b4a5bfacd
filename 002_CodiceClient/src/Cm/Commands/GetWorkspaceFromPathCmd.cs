/*
 * Prints the workspace that contains a given path as one line, whose fields come from a user
 * format string or from one of three built-in layouts. Execute validates the options and turns the
 * --format text into positional placeholders through GetFormat. It then picks the default layout
 * from --checkdynamic and --extended and hands the resolved format to OutputWorkspaceForPath. That
 * method looks up the workspace, fills all seven placeholders, and sends the raw message with a
 * field list whose length depends on the same two flags. The exit code is 0 on success, 1 on bad
 * options, a missing path or a path outside any workspace, and -1 when a CmException escapes.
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
    class GetWorkspaceFromPathCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                 "CMD_DESCRIPTION_GETWORKSPACEFROMPATH");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                 "CMD_USAGE_GETWORKSPACEFROMPATH");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                 "CMD_HELP_GETWORKSPACEFROMPATH");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            List<string> validOptions = new List<string>()
            {
                "--format",
                "--checkdynamic",
                "--extended"
            };

            // The machine-readable separator options are appended so CheckCommandOptions accepts
            // them alongside this command's own flags; ReadMachineReadableOptions reads them only
            // after that check passes.
            KnownCommandOptions.MachineReadable.Add(validOptions);

            string errMsg;
            if (!CheckCommandOptions.Check(cla, validOptions, out errMsg))
            {
                notifier.NotifyError(errMsg);
                return 1;
            }

            ReadMachineReadableOptions(cla);

            string format = GetFormat(cla["--format"]);

            bool checkDynamic = cla["--checkdynamic"] != null;

            bool extended = cla["--extended"] != null;

            // --checkdynamic wins when both flags are given; it selects the layout ending in {6},
            // the dynamic or static type, while --extended also puts {5}, the partial or regular
            // marker, before it.
            string defaultFormat = checkDynamic ? LEGACY_EXTENDED_FORMAT :
                extended ? EXTENDED_FORMAT : DEFAULT_FORMAT;

            format = FormatString.GetInfoFormatString(format,
                defaultFormat,
                "Name",
                "ClientPath",
                "ClientMachine",
                WKSPACE_OWNER_KEYWORD,
                WKSPACE_GUID_KEYWORD,
                WKSPACE_TYPE_KEYWORD,
                WKSPACE_DYNAMIC_KEYWORD);

            string path = cla.ReadArgument();

            // An absent argument and an empty one both end with the usage text and exit code 1.
            if (cla.ArgumentReadCount() == 0 || string.IsNullOrEmpty(path))
            {
                NotifyMessage(GetUsage(cla));
                return 1;
            }

            try
            {
                return OutputWorkspaceForPath(
                    format, path, checkDynamic, extended);
            }
            catch (CmException ex)
            {
                NotifyError(ex.Message);
                return -1;
            }
        }

        int OutputWorkspaceForPath(
            string consoleFormat, 
            string path, 
            bool checkDynamic,
            bool checkExtended)
        {
            IBaseCommands baseCommands = new BaseCommandsImpl();
            WorkspaceInfo wkInfo = baseCommands.GetWorkspaceFromPath(path);

            // A null result means the path is outside any workspace; the error text is taken from
            // a CmException that is built but never thrown, so the catch in Execute is not
            // involved here.
            if (wkInfo == null)
            {
                string message = new CmException("ISNOT_WK", path).Message;

                NotifyRawError(message, NOT_IN_WK_EX, message);
                return 1;
            }

            string type = wkInfo.IsDynamic ? WKSPACE_DYNAMIC_KEYWORD : "static";

            bool isPartial = CmConnection.Get().GetWorkspaceTreeHandler().IsGameUIWorkspace(wkInfo);

            // Index order must match GetFormat and the layout constants: 0 name, 1 client path, 2
            // this machine's name, 3 owner (always empty here), 4 workspace id, 5 partial or
            // regular, 6 dynamic or static; DEFAULT_FORMAT for workspace ws1 at /src on host gives
            // "ws1 /src host  <id>", with a double space where the empty owner sits.
            string message_ = string.Format(consoleFormat,
                wkInfo.Name, 
                wkInfo.ClientPath, 
                CmEnvironment.MachineName, 
                string.Empty,
                wkInfo.Id, 
                isPartial ? "partial" : "regular", 
                type);

            // The values after the formatted text are the raw fields, and the three branches
            // differ only in which ones they pass: the dynamic check adds the type, extended adds
            // the partial marker and then the type, and the default sends only name, path, machine
            // and id.
            if (checkDynamic)
            {
                NotifyRawMessage(message_, 
                    wkInfo.Name,
                    wkInfo.ClientPath, 
                    CmEnvironment.MachineName, 
                    wkInfo.Id,
                    type);
                return 0;
            }

            if (checkExtended)
            {
                NotifyRawMessage(message_,
                wkInfo.Name,
                wkInfo.ClientPath,
                CmEnvironment.MachineName,
                wkInfo.Id,
                isPartial ? "partial" : "regular",
                type);
                return 0;
            }

            NotifyRawMessage(message_, 
                wkInfo.Name,
                wkInfo.ClientPath,
                CmEnvironment.MachineName,
                wkInfo.Id);

            return 0;
        }

        /// <summary>
        /// Replaces only the opening brace plus keyword, so any alignment or format suffix
        /// survives: {wkname,-20} becomes {0,-20}. {tab} and {newline} become the literal
        /// characters, and null or empty input yields an empty string.
        /// </summary>
        static string GetFormat(string format)
        {
            if (string.IsNullOrEmpty(format))
                return string.Empty;

            return format
                .Replace("{" + TAB_KEYWORD + "}", "\t")
                .Replace("{" + NEW_LINE_KEYWORD + "}", Environment.NewLine)
                .Replace("{" + WKSPACE_NAME_KEYWORD, "{0")
                .Replace("{" + WKSPACE_PATH_KEYWORD, "{1")
                .Replace("{" + WKSPACE_MACHINE_KEYWORD, "{2")
                .Replace("{" + WKSPACE_OWNER_KEYWORD, "{3")
                .Replace("{" + WKSPACE_GUID_KEYWORD, "{4")
                .Replace("{" + WKSPACE_TYPE_KEYWORD, "{5")
                .Replace("{" + WKSPACE_DYNAMIC_KEYWORD, "{6");
        }

        /// <summary>
        /// The layouts use the indexes listed before OutputWorkspaceForPath's format call; only
        /// EXTENDED_FORMAT includes {5}.
        /// </summary>
        const string DEFAULT_FORMAT = ("{0} {1} {2} {3} {4}");
        const string LEGACY_EXTENDED_FORMAT = ("{0} {1} {2} {3} {4} {6}");
        const string EXTENDED_FORMAT = ("{0} {1} {2} {3} {4} {5} {6}");
        const string NOT_IN_WK_EX = "NOT_IN_WK";
        const string TAB_KEYWORD = "tab";
        const string NEW_LINE_KEYWORD = "newline";
        const string WKSPACE_NAME_KEYWORD = "wkname";
        const string WKSPACE_PATH_KEYWORD = "wkpath";
        const string WKSPACE_MACHINE_KEYWORD = "machine";
        const string WKSPACE_OWNER_KEYWORD = "owner";
        const string WKSPACE_GUID_KEYWORD = "guid";
        const string WKSPACE_TYPE_KEYWORD = "type";
        const string WKSPACE_DYNAMIC_KEYWORD = "dynamic";
    }
}
