/*
 * Prints the repositories of one server, one line each, in a format the user can choose. --type
 * filters by repository type, with "all" listing every type, and an optional positional argument
 * picks the server. The --format text has its keywords turned into string.Format indices that
 * match the argument order used when printing. Owner names and permission-change times cost extra
 * server calls, so they are fetched only when the translated format refers to index 3 or 6. Owner
 * names are cached in one batch before the loop.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.Cm.Commands
{
    internal class RepositoryListCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_REPOSITORY_LIST");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_REPOSITORY_LIST");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_REPOSITORY_LIST");
        }

        public override int Execute(
            Codice.Client.Common.CommandLineArguments cla)
        {
            var cmdNotifier = (Codice.Client.Commands.ICmdNotifier)this;

            string[] validOptions = { "--format", "--type" };

            string error;
            if (!CheckCommandOptions.Check(cla, validOptions, out error))
            {
                cmdNotifier.NotifyError(error);
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // Records whether the user gave no format, because the empty-list message is shown
            // only for the default format. Custom formats print nothing for an empty list.
            bool bDefaultFormat = false;
            string repFormat = cla["--format"];
            RepositoryType type = !cla.ContainsOption("--type") ? RepositoryType.VCS : GetRepositoryType(cla["--type"]);

            if (repFormat == null)
            {
                bDefaultFormat = true;
                repFormat = DEFAULT_FORMAT;
            }

            // "TABLE" matches by exact case only. It becomes " {0} {1} {2}", which is id, name and
            // server.
            if (repFormat == TABLE_KEYWORD)
                repFormat = TABLE_FORMAT;

            // The first positional argument, if any, picks the server. Otherwise
            // GetServerNameOrDefault supplies one.
            string serverName = GetServerNameOrDefault(cla.ReadArgument(), UnityOrgResolver);

            RepositoryInfo[] results = Codice.Client.Common.CmConnection.Get()
                .GetRepositoryHandler(serverName).GetRepositoryList(type);

            // A null list ends quietly with exit code 0, as an empty one does.
            if (results == null)
                return 0;

            if (results.Length == 0)
            {
                if (bDefaultFormat)
                {
                    cmdNotifier.NotifyError(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.EmptyRepositoryList));
                }

                return 0;
            }

            var formatString = TranslateRepositoryFormat(repFormat);
            // Detection runs on the translated string, so "{repowner}" has already become "{3}"
            // and also matches "{3,10}".
            bool needsOwnerInfo = formatString.IndexOf("{3") >= 0;
            bool needsPermissionsModified = formatString.IndexOf("{6") >= 0;

            // Owner names are cached in one batch before the loop, which then looks up each owner
            // one at a time.
            if (needsOwnerInfo)
                CacheOwnerNames(serverName, results);

            foreach (RepositoryInfo rep in results)
            {
                // Null entries are skipped both here and in CacheOwnerNames.
                if (rep == null)
                {
                    continue;
                }

                string owner = needsOwnerInfo ? UserInfo.Get().GetNameFromSeidOnServer(serverName, rep.Owner) : string.Empty;
                // Unused columns get placeholder values: an empty owner and DateTime.MinValue.
                DateTime lastPermissionModifiedTime = needsPermissionsModified ? GetLastTreesSecurityModifiedDateTime(serverName, rep.Id) : DateTime.MinValue;

                // The argument order gives index 0 id, 1 name, 2 server display text, 3 owner, 4
                // GUID, 5 type and 6 permission time, as in FormatPairs.
                cmdNotifier.NotifyMessage(string.Format(
                    formatString,
                    rep.Id,
                    rep.Name,
                    ResolveServer.ToDisplayString(serverName),
                    owner,
                    rep.GUID,
                    rep.Type,
                    lastPermissionModifiedTime));
            }

            return 0;
        }

        /// <summary>
        /// "all" (any case) maps to Unknown, which lists every type; any other value must be a RepositoryType name or
        /// Enum.Parse throws.
        /// </summary>
        static RepositoryType GetRepositoryType(string type)
        {
            if ("all".Equals(type, StringComparison.OrdinalIgnoreCase))
                return RepositoryType.Unknown;

            return (RepositoryType)Enum.Parse(typeof(RepositoryType), type, true);
        }

        /// <summary>
        /// Each "{keyword}" becomes "{index}" and each "&lt;keyword&gt;" becomes the bare index.
        /// This lets the user add alignment: "{&lt;repname&gt;,-20}{tab}{repid}" becomes
        /// "{1,-20}\t{0}". Matching is case-sensitive, and the default "{1}@{2}" has no keywords,
        /// so it passes through unchanged.
        /// </summary>
        string TranslateRepositoryFormat(string repFormat)
        {
            if (string.IsNullOrEmpty(repFormat))
                return string.Empty;

            string result = repFormat.
                Replace(("{" + TAB_KEYWORD + "}"), "\t").
                Replace(("{" + NEW_LINE_KEYWORD + "}"), Environment.NewLine);

            foreach (KeyValuePair<string, int> pair in FormatPairs)
            {
                result = result.Replace(("{" + pair.Key + "}"), "{" + pair.Value.ToString() + "}");
                result = result.Replace(("<" + pair.Key + ">"), pair.Value.ToString());
            }

            return result;
        }

        /// <summary>
        /// The server value is read as DateTime ticks. A value of 0 means no time and gives
        /// DateTime.MinValue. Any other value becomes an Unspecified DateTime, which ToLocalTime
        /// converts as if it were UTC. A failed call is logged as a warning and returns MinValue,
        /// so one repository's error doesn't stop the listing.
        /// </summary>
        static DateTime GetLastTreesSecurityModifiedDateTime(string serverName, RepId repId)
        {
            try
            {
                long repLastPermissionModifiedTime =
                    Codice.Client.Common.CmConnection.Get().GetSecurityHandler(serverName)
                    .GetLastTreesSecurityModifiedTime(repId);

                return repLastPermissionModifiedTime == 0 ? DateTime.MinValue : new DateTime(repLastPermissionModifiedTime).ToLocalTime();
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Failed to GetLastTreesSecurityModifiedTime for {0}@{1}. Error: {2}",
                    repId, serverName, ex.Message);

                return DateTime.MinValue;
            }
        }

        static void CacheOwnerNames(
            string serverName, RepositoryInfo[] repositories)
        {
            var ownerSeids = new List<SEID>();
            foreach (RepositoryInfo rep in repositories)
            {
                if (rep != null)
                    ownerSeids.Add(rep.Owner);
            }

            UserInfo.Get().CacheNamesFromSeidsOnServer(
                serverName, ownerSeids);
        }

        /// <summary>
        /// Default output is name@server, using indices 1 and 2.
        /// </summary>
        const string DEFAULT_FORMAT = "{1}@{2}";
        const string TABLE_KEYWORD = "TABLE";
        const string TABLE_FORMAT = " {0} {1} {2}";
        const string TAB_KEYWORD = "tab";
        const string NEW_LINE_KEYWORD = "newline";

        const string REPOSITORY_ID_KEYWORD = "repid";
        const string REPOSITORY_NAME_KEYWORD = "repname";
        const string REPOSITORY_SERVER_KEYWORD = "repserver";
        const string REPOSITORY_OWNER_KEYWORD = "repowner";
        const string REPOSITORY_GUID_KEYWORD = "repguid";
        const string REPOSITORY_TYPE_KEYWORD = "reptype";
        const string LAST_PERMISSION_MODIFIED_TIME_KEYWORD = "lastPermissionModifiedTime";

        /// <summary>
        /// The indices here must match the argument order of the string.Format call in Execute, or
        /// keywords will print the wrong field.
        /// </summary>
        static readonly Dictionary<string, int> FormatPairs = new Dictionary<string, int>
         {
             {REPOSITORY_ID_KEYWORD,0},
             {REPOSITORY_NAME_KEYWORD,1},
             {REPOSITORY_SERVER_KEYWORD,2},
             {REPOSITORY_OWNER_KEYWORD,3},
             {REPOSITORY_GUID_KEYWORD,4},
             {REPOSITORY_TYPE_KEYWORD,5},
             {LAST_PERMISSION_MODIFIED_TIME_KEYWORD,6},
         };

        static readonly ILog mLog = LogManager.GetLogger("RepositoryListCmd");
    }
}
