/*
 * Runs the log command: it reads the options into a UserOptions and resolves the optional target
 * (ToCs) and source (FromCs) changeset specs against the current repository. It then picks one
 * repository and asks LogCmdImpl for the changesets. Results are written either as XML or through
 * user format strings. In those strings, named placeholders such as {branch} are rewritten into
 * the positional slots of string.Format. The slot order set in TranslateCsFormat and
 * TranslateItemsFormat must match the argument order in PrintResults and GetItemsInfo.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using static Codice.CM.Common.Merge.Difference;
using Codice.CM.Common.Replication;
using Codice.CM.WorkspaceServer;

using Codice.Client.Commands.WkTree;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Unix;
using Codice.Client.BaseCommands.Log;
using Codice.CM.Client.Differences;

namespace Codice.Client.Cm.Commands
{
    internal class LogCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_LOG");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_LOG");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_LOG");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // A null result covers both an unknown option and an invalid --ancestors combination,
            // and the usage text is printed on top of any error already reported.
            UserOptions userOptions = GetUserOptions(notifier, cla, UnityOrgResolver);

            if (userOptions == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            WorkspaceInfo wkInfo = GetCurrentWorkspace(false);

            RepositoryInfo defaultRepInfo = GetCurrentRepository();

            // Set only when the single positional argument parsed as a repository spec, never
            // together with ToCs.
            RepositoryInfo explicitRepInfo =
                RepositorySpecResolverProvider.Get()
                    .GetRepInfo(userOptions.ExplicitRepository);

            RepositoryInfo toCsRepInfo;
            ChangesetInfo toChsetInfo = GetChangesetInfo(
                defaultRepInfo, userOptions.ToCs, UnityOrgResolver, out toCsRepInfo);

            RepositoryInfo fromCsRepInfo;
            // A from-spec with no repository of its own falls back to the current repository or,
            // outside a workspace, to the repository of the to-changeset.
            ChangesetInfo fromChsetInfo = GetChangesetInfo(
                defaultRepInfo != null ? defaultRepInfo : toCsRepInfo,
                userOptions.FromCs, UnityOrgResolver, out fromCsRepInfo);

            // Both changesets must come from the same repository, since one log is computed
            // between them.
            if (toChsetInfo != null &&
                fromChsetInfo != null &&
                !toCsRepInfo.Equals(fromCsRepInfo))
            {
                throw new CmClientException("MUST_BE_ON_SAME_REP",
                    userOptions.ToCs, userOptions.FromCs);
            }

            // Priority: to-changeset repository, then from-changeset repository, then the explicit
            // repository, then the current workspace's repository.
            RepositoryInfo repInfo = toCsRepInfo != null ?
                toCsRepInfo :
                fromCsRepInfo != null ? fromCsRepInfo : explicitRepInfo != null ? explicitRepInfo : defaultRepInfo;

            if (repInfo == null)
                throw new CmClientException("LOG_ON_PRIVATE_NOT_CS_REP");

            XmlOutputConfig xmlOutputConfig = GetXmlOutputConfig(cla);

            LogCmdImpl logCmdImpl = new LogCmdImpl(notifier);

            List<LogChangesetInfo> logChangesets = logCmdImpl.GetLog(
                wkInfo, repInfo, fromChsetInfo, toChsetInfo, userOptions.Options);

            PrintResults(notifier, repInfo, wkInfo, logChangesets, userOptions, xmlOutputConfig);

            return 0;
        }

        /// <summary>
        /// Returns null and leaves repInfo null for an empty spec or "-1". "-1" is the value
        /// GetUserOptions also tests when deciding on NoMerges.
        /// </summary>
        ChangesetInfo GetChangesetInfo(
            RepositoryInfo defaultRep,
            string cs,
            IUnityOrgResolver unityOrgResolver,
            out RepositoryInfo repInfo)
        {
            repInfo = null;

            if (string.IsNullOrEmpty(cs) || cs == "-1")
                return null;

            SpecGenerator specGenerator = new SpecGenerator(defaultRep);
            SpecResolver specResolver = new SpecResolver(defaultRep);

            ChangesetSpec csSpec = specGenerator.GenChangesetSpec(
                false, cs, unityOrgResolver);

            if (csSpec == null)
                specGenerator.ExceptIncorrectSpec(cs);

            // The third argument is a sample fully qualified spec shown in the error text.
            if (csSpec.repSpec == null)
                throw new CmException("NO_REP_FOR_CLIENT_SPEC",
                    string.Format("cs:{0}", csSpec.csNumber),
                    "cs:13@rep:default@localhost:8084");

            // Reuses defaultRep when the spec points at it, so the repository is only resolved
            // again for other repositories.
            repInfo = csSpec.repSpec.EqualsToRepInfo(defaultRep)
                ? defaultRep
                : specResolver.GetRepInfo(csSpec.repSpec);

            ChangesetInfo result = specResolver.GetObjectInfoFromSpec(csSpec)
                as ChangesetInfo;

            // A spec that resolves to anything other than a ChangesetInfo is reported as a missing
            // changeset.
            if (result == null)
                throw new CmException("CHANGESET_DOESNTEXIST", cs);

            return result;
        }

        static void PrintResults(
            ICmdNotifier notifier,
            RepositoryInfo repInfo,
            WorkspaceInfo wkInfo,
            List<LogChangesetInfo> results,
            UserOptions userOptions,
            XmlOutputConfig xmlOutputConfig)
        {
            // With no changesets nothing is printed, not even an empty XML list.
            if (results == null || results.Count == 0)
                return;

            // XML output replaces the format strings completely, with "LogList" as the root name.
            if (xmlOutputConfig != null)
            {
                XmlOutputSerializer.Serialize(xmlOutputConfig, results, "LogList");
                return;
            }

            // Both format strings are translated once and reused for every changeset.
            string csFormat = TranslateCsFormat(userOptions.CsFormat, userOptions.DateFormat);
            string itemsFormat = TranslateItemsFormat(userOptions.ItemFormat, userOptions.DateFormat);

            foreach (LogChangesetInfo csInfo in results)
            {
                string items = GetItemsInfo(repInfo, wkInfo, csInfo.Changes, itemsFormat, userOptions);
                long unixTime = UnixBaseServices.ConvertToUnixTime(csInfo.Date);

                // Arguments are in slot order 0..10: changesetid, branch, date, owner, comment,
                // items, repository, repserver, id, unixdate, guid.
                notifier.NotifyMessage(string.Format(csFormat,
                    csInfo.ChangesetId,
                    csInfo.Branch,
                    csInfo.Date,
                    csInfo.Owner,
                    csInfo.Comment,
                    items,
                    repInfo.Name,
                    ResolveServer.ToDisplayString(repInfo.Server),
                    csInfo.ObjId,
                    unixTime,
                    csInfo.GUID
                    ));
            }
        }

        /// <summary>
        /// Only the prefix "{name" is replaced, so a user suffix survives:
        /// "{changesetid}{tab}{owner,-10}" becomes "{0}\t{3,-10}". An empty format gives an empty
        /// string, and each changeset then prints an empty message.
        /// </summary>
        static string TranslateCsFormat(string csFormat, string dateFormat)
        {
            if (string.IsNullOrEmpty(csFormat))
                return string.Empty;

            return csFormat
                .Replace("{tab}", "\t")
                .Replace("{newline}", Environment.NewLine)
                .Replace("{changesetid", "{0")
                .Replace("{branch", "{1")
                .Replace("{date", GetDateFormatParam(dateFormat, 2))
                .Replace("{owner", "{3")
                .Replace("{comment", "{4")
                .Replace("{items", "{5")
                .Replace("{repository", "{6")
                .Replace("{repserver", "{7")
                .Replace("{id", "{8")
                .Replace("{unixdate", "{9")
                .Replace("{guid", "{10")
                ;
        }

        /// <summary>
        /// Example: index 2 with dateFormat "yyyy-MM-dd" yields "{2:yyyy-MM-dd", so "{date}"
        /// becomes "{2:yyyy-MM-dd}". With no format on the command line or in client config, it
        /// yields plain "{2".
        /// </summary>
        static string GetDateFormatParam(string dateFormat, int dateFieldIndex)
        {
            string format = "{" + dateFieldIndex;

            if (string.IsNullOrEmpty(dateFormat))
                dateFormat = ClientConfig.Get().GetClientConfigData().OutputDateFormat;

            if (string.IsNullOrEmpty(dateFormat))
                return format;

            return string.Format("{0}:{1}", format, dateFormat);
        }

        /// <summary>
        /// Same prefix rewriting as TranslateCsFormat, with slots 0..13 matching the argument order
        /// in GetItemsInfo.
        /// </summary>
        static string TranslateItemsFormat(string itemsFormat, string dateFormat)
        {
            if (string.IsNullOrEmpty(itemsFormat))
                return string.Empty;

            return itemsFormat
                .Replace("{tab}", "\t")
                .Replace("{newline}", Environment.NewLine)
                .Replace("{path", "{0")
                .Replace("{branch", "{1")
                .Replace("{revno", "{2")
                .Replace("{owner", "{3")
                .Replace("{date", GetDateFormatParam(dateFormat, 4))
                .Replace("{shortstatus", "{5")
                .Replace("{fullstatus", "{6")
                .Replace("{revid", "{7")
                .Replace("{parentrevid", "{8")
                .Replace("{srcparentitemid", "{9")
                .Replace("{srccmpath", "{10")
                .Replace("{dstparentitemid", "{11")
                .Replace("{dstcmpath", "{12")
                .Replace("{unixdate", "{13")
                ;
        }

        /// <summary>
        /// Concatenates every change of one changeset into a single string for slot 5 of the
        /// changeset format. Separators come only from the item format itself, for example
        /// {newline}.
        /// </summary>
        static string GetItemsInfo(
            RepositoryInfo repInfo,
            WorkspaceInfo wkInfo,
            IList<LogChangeInfo> items,
            string itemFormat,
            UserOptions userOptions)
        {
            if (items == null || items.Count == 0)
                return string.Empty;

            StringBuilder res = new StringBuilder();

            // The workspace's repository is looked up once per changeset rather than once per
            // item, and it is null outside a workspace.
            RepositoryInfo wkRepInfo = wkInfo == null ?
                null : WorkspaceTreeHandler.Get().GetRepositoryFromPath(wkInfo, wkInfo.ClientPath);

            foreach (LogChangeInfo item in items)
            {
                long unixTime = UnixBaseServices.ConvertToUnixTime(item.Date);
                // The path is formatted from DstCmPath according to the --repositorypaths and
                // --fullpath options.
                string itemPath = UserDefinedPathFormatter.GetPath(
                    repInfo, wkRepInfo, wkInfo, item.DstCmPath,
                    userOptions.HasToPrintRepositoryPaths,
                    userOptions.HasToPrintAbsolutePaths);

                res.AppendFormat(itemFormat,
                    itemPath,
                    item.Branch,
                    item.RevNo,
                    item.Owner,
                    item.Date,
                    GetShortType(item),
                    GetLongType(item),
                    item.RevId,
                    item.ParentRevId,
                    item.SrcParentItemId,
                    item.SrcCmPath,
                    item.DstParentItemId,
                    item.DstCmPath,
                    unixTime);
            }

            return res.ToString();
        }

        /// <summary>
        /// Added, Changed, Moved and Deleted map to single letters; any other status yields an
        /// empty string.
        /// </summary>
        static string GetShortType(LogChangeInfo change)
        {
            switch (change.Type)
            {
                case DiffNodeStatus.Added: return "A";
                case DiffNodeStatus.Changed: return "C";
                case DiffNodeStatus.Moved: return "M";
                case DiffNodeStatus.Deleted: return "D";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Localized counterparts of GetShortType, again empty for any other status.
        /// </summary>
        static string GetLongType(LogChangeInfo change)
        {
            switch (change.Type)
            {
                case DiffNodeStatus.Added: return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.AddedItemType);
                case DiffNodeStatus.Changed: return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ChangedItemType);
                case DiffNodeStatus.Moved: return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ModifiedItemType);
                case DiffNodeStatus.Deleted: return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DeletedItemType);
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Returns null on an unknown option or an invalid --ancestors combination. Otherwise it
        /// fills UserOptions and derives the LogOptions flags from the option combination. --xml
        /// and --encoding are accepted here but not read.
        /// </summary>
        static UserOptions GetUserOptions(
            ICmdNotifier notifier,
            CommandLineArguments cla,
            IUnityOrgResolver unityOrgResolver)
        {
            string[] knownOptions =
            {
                "--from",
                "-f",
                "--allbranches",
                "-a",
                "--csFormat",
                "--itemFormat",
                "--ancestors",
                "--xml",
                "--encoding",
                "--repositorypaths",
                "--fullpath",
                "--fullpaths",
                "--fp",
                "--dateformat"
            };

            string incorrectOption;

            if (!CheckCommandOptions.Check(cla, knownOptions, out incorrectOption))
            {
                notifier.NotifyError(incorrectOption);
                return null;
            }

            UserOptions result = new UserOptions();
            // The one positional argument is tried as a repository spec first and only otherwise
            // taken as the target changeset.
            string optionalCs = cla.ReadArgument();

            SpecGenerator specGenerator = new SpecGenerator();

            result.ExplicitRepository = specGenerator.GenRepositorySpec(
                true, optionalCs, unityOrgResolver);

            if (result.ExplicitRepository == null)
                result.ToCs = optionalCs;

            result.FromCs = cla["--from"] ?? cla["-f"];
            result.DateFormat = cla["--dateformat"];

            result.ItemFormat = (cla["--itemFormat"] != null)
                ? cla["--itemFormat"] : BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.LogItemsDefaultFormat);

            result.HasToPrintAbsolutePaths =
                (cla["--fullpath"] != null) ||
                (cla["--fullpaths"] != null) ||
                (cla["--fp"] != null);

            result.HasToPrintRepositoryPaths =
                (cla["--repositorypaths"] != null);

            bool allBranchesSelected =
                (cla["--allbranches"] != null) ||
                (cla["-a"] != null);

            // The --ancestors form needs a target changeset and cannot be combined with
            // --allbranches; either case returns null.
            if (cla["--ancestors"] != null)
            {
                if (string.IsNullOrEmpty(result.ToCs))
                    return null;

                if (allBranchesSelected)
                    return null;

                result.CsFormat = (cla["--csFormat"] != null)
                    ? cla["--csFormat"]
                    : BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.LogAncestorsDefaultFormat);

                result.Options |= LogOptions.Reverse;
                result.Options |= LogOptions.OnlyISeeAncestors;

                // Without a source changeset, or with "-1", merge sources are left out of the
                // ancestor walk.
                if (string.IsNullOrEmpty(result.FromCs) || result.FromCs == "-1")
                    result.Options |= LogOptions.NoMerges;

                return result;
            }

            result.CsFormat = (cla["--csFormat"] != null)
                ? cla["--csFormat"]
                : BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.LogChangesetsDefaultFormat);

            // With no --from, the branch restriction is dropped for --allbranches, for a
            // repository argument or when no argument was given. Only a bare changeset argument
            // keeps it.
            if (string.IsNullOrEmpty(result.FromCs))
            {
                if (allBranchesSelected
                    || RepositoryIsSpecified(result)
                    || NoArgumentSpecified(result))
                    result.Options |= LogOptions.NoBranch;

                return result;
            }

            // "-1" as --from has the same no-merges effect as in the ancestors form;
            // GetChangesetInfo also treats it as no changeset.
            if (result.FromCs == "-1")
                result.Options |= LogOptions.NoMerges;

            if (allBranchesSelected)
                result.Options |= LogOptions.NoBranch;

            return result;
        }

        static bool NoArgumentSpecified(UserOptions result)
        {
            return string.IsNullOrEmpty(result.ToCs) && result.ExplicitRepository == null;
        }

        static bool RepositoryIsSpecified(UserOptions result)
        {
            return result.ExplicitRepository != null;
        }

        /// <summary>
        /// Parsed command state. ToCs and ExplicitRepository come from the same positional
        /// argument, so at most one is set, and Options accumulates LogOptions flags starting from
        /// None.
        /// </summary>
        class UserOptions
        {
            internal string ToCs;
            internal string FromCs;
            internal RepositorySpec ExplicitRepository;
            internal string CsFormat;
            internal string ItemFormat;
            internal string DateFormat;
            internal LogOptions Options = LogOptions.None;
            internal bool HasToPrintAbsolutePaths = false;
            internal bool HasToPrintRepositoryPaths = false;
        }
    }
}
