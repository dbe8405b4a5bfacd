/*
 * Prints saved connection profiles, numbered from 1 in server order, either as an aligned default
 * table or through a user --format template. PrintableServerProfileRow turns keyword placeholders
 * such as {server} into positional string.Format slots 0 to 5 and builds each row from a profile
 * plus a user name. The user name is resolved only when the format can show it; otherwise no
 * UserNameResolver is created and rows get an empty string. The default layout is computed from
 * all rows before printing, so column widths fit the longest values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class ProfileListCmd : BaseConsoleCmd
    {
        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            if (!CheckCommandOptions.Check(cla, new string[] { "--format" }, out string checkOptionsError))
            {
                notifier.NotifyError(checkOptionsError);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string formatArg = cla["--format"];

            bool isDefaultFormat = formatArg == null;

            // First, we check if the format includes username to see if we need to resolve it.
            bool formatIncludesUser = isDefaultFormat || PrintableServerProfileRow.FormatIncludesUser(formatArg);

            ProfileManager profileManager = CmConnection.Get().GetProfileManager();
            var orderedProfiles = profileManager.GetPersistentProfilesSortedByServer();

            // With no profiles, the default format prints a notice while a custom format prints
            // nothing; both return 0.
            if (orderedProfiles.Count == 0)
            {
                if (isDefaultFormat)
                {
                    notifier.NotifyMessage(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.NoProfilesFound)
                    );
                }

                return 0;
            }

            UserNameResolver userNameResolver = formatIncludesUser ? new UserNameResolver() : null;
            var printList = orderedProfiles.Select(
                profile => PrintableServerProfileRow.Build(profile, userNameResolver)
            ).ToList();

            // The default row format uses the same keywords as a custom one, so both go through
            // the same conversion.
            string formatStr = PrintableServerProfileRow.ConvertRowFormatToFormatString(
                isDefaultFormat ? PrintableServerProfileRow.BuildDefaultRowFormat(printList) : formatArg);

            for (int i = 0; i < printList.Count; i++) 
            {
                var profile = printList[i];

                // Numbering starts at 1, matching the indexes ProfileDeleteCmd accepts.
                notifier.NotifyMessage(profile.Format(i + 1, formatStr));
            }

            return 0;
        }

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_PROFILE_LIST");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_PROFILE_LIST");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_PROFILE_LIST");
        }

        internal class PrintableServerProfileRow
        {
            const string TAB_KEYWORD = "tab";
            const string NEW_LINE_KEYWORD = "newline";
            const string PROFILE_INDEX_KEYWORD = "index";
            const string PROFILE_NAME_KEYWORK = "name";
            const string PROFILE_SERVER_KEYWORD = "server";
            const string PROFILE_USER_KEYWORD = "user";
            const string PROFILE_WORKING_MODE_KEYWORD = "workingmode";
            const string PROFILE_SECURITY_CONFIG_KEYWORD = "securityconfig";

            internal static PrintableServerProfileRow Build(ServerProfile serverProfile, UserNameResolver resolver)
            {
                // No resolver means an empty user name, which the default width calculation then
                // measures as zero length.
                string solvedUserName = resolver == null ?
                    string.Empty :
                    resolver.GetUserName(serverProfile.WorkingMode, serverProfile.SecurityConfig, serverProfile.Server);

                return new PrintableServerProfileRow(serverProfile, solvedUserName);
            }

            /// <summary>
            /// Checks for the opening '{user' or '{3' rather than a closed placeholder, so aligned
            /// forms such as {user,10} or {3,-8} also count.
            /// </summary>
            internal static bool FormatIncludesUser(string format)
            {
                // Accept both "--format={user}" and "--format={3}"
                return format.IndexOf("{" + PROFILE_USER_KEYWORD) >= 0 || format.IndexOf("{3") >= 0;
            }

            internal static string BuildDefaultRowFormat(List<PrintableServerProfileRow> tableData)
            {
                // Digit count of the row count: 9 rows give floor(0.95 + 1) = 1 and 10 rows give
                // floor(1 + 1) = 2. The caller returns early on an empty list, so Max always has
                // values here.
                int indexWidth = (int) Math.Floor(Math.Log10(tableData.Count) + 1);

                int maxServerStrWidth = tableData.Select(p => ResolveServer.ToDisplayString(p.mServerProfile.Server).Length).Max();
                // The doubled braces in the template come out as single braces, giving for example
                // 12 rows, a longest server of 20 and a longest user of 5 as {index,2}
                // {server,-20}  {user,5}  {workingmode}.
                int maxUserLength = tableData.Select(p => p.mSolvedUserName.Length).Max();

                // Right align for index and user, left align for server, keep value as is for working mode
                return string.Format(
                    "{{index,{0}}}  {{server,-{1}}}  {{user,{2}}}  {{workingmode}}",
                    indexWidth, maxServerStrWidth, maxUserLength);
            }

            internal static string ConvertRowFormatToFormatString(string formatStr)
            {
                // Tab and newline are replaced whole, while the other keywords replace only the
                // opening '{keyword', keeping any width or format suffix: '{server,-20}' becomes
                // '{2,-20}'.
                return formatStr
                    .Replace("{" + TAB_KEYWORD + "}", "\t")
                    .Replace("{" + NEW_LINE_KEYWORD + "}", Environment.NewLine)
                    .Replace("{" + PROFILE_INDEX_KEYWORD, "{" + 0)
                    .Replace("{" + PROFILE_NAME_KEYWORK, "{" + 1)
                    .Replace("{" + PROFILE_SERVER_KEYWORD, "{" + 2)
                    .Replace("{" + PROFILE_USER_KEYWORD, "{" + 3)
                    .Replace("{" + PROFILE_WORKING_MODE_KEYWORD, "{" + 4)
                    .Replace("{" + PROFILE_SECURITY_CONFIG_KEYWORD, "{" + 5);
            }

            PrintableServerProfileRow(ServerProfile profile, string solvedUserName)
            {
                mServerProfile = profile;
                mSolvedUserName = solvedUserName;
            }

            /// <summary>
            /// Argument order must match the slot numbers from ConvertRowFormatToFormatString: 0
            /// index, 1 name, 2 server, 3 user, 4 working mode, 5 security config.
            /// </summary>
            internal string Format(int index, string formatStr)
            {
                return string.Format(formatStr,
                    index,
                    ResolveServer.ToDisplayString(mServerProfile.Name),
                    ResolveServer.ToDisplayString(mServerProfile.Server),
                    mSolvedUserName,
                    mServerProfile.WorkingMode,
                    mServerProfile.SecurityConfig);
            }

            readonly ServerProfile mServerProfile;
            readonly string mSolvedUserName;
        }
    }
}
