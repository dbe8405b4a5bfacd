/*
 * Prints the revision history of each item named on the command line, where an item is a workspace
 * path or a "serverpath:" or "rev:" spec. Execute turns the user's --format into a composite
 * format string, builds one HistoryRevisionPrinter shared by all items, and calls RevisionHistory
 * for each argument. That method loads the item history, optionally adds moved and removed
 * entries, sorts them by time and hands the newest --limit entries to the printer. XML output is
 * written once at the end, and a failing item makes the exit code 1 without stopping the remaining
 * items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class RevisionHistoryCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_HISTORY");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_HISTORY");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_HISTORY");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] supportedOptions = new string[] {
                "--format", "--long", "--symlink", "--xml",
                "--encoding", "--moveddeleted", "--limit" };

            string errorMsg;
            if (!CheckCommandOptions.Check(cla, supportedOptions, out errorMsg))
            {
                notifier.NotifyError(errorMsg);
                return 1;
            }

            // The user's field names are first rewritten to numbered placeholders by
            // TranslateFormat, then passed to GetInfoFormatString together with the default format
            // and the list of field names.
            string format = FormatString.GetInfoFormatString(
                TranslateFormat(cla["--format"]), DEFAULT_FORMAT_STRING,
                "time", "csetid", "revnumber", "branch",
                "markers", "owner", "id", "repository",
                "server", "repspec", "status", "path",
                "itemid", "size", "hash", "hashalgorithm");

            bool bProcessSymlinks = cla["--symlink"] != null;
            bool bIsLongFormat = cla["--long"] != null;
            bool bShowMovedDeleted = cla["--moveddeleted"] != null;
            bool bLimit = cla["--limit"] != null;

            HistoryRevisionPrinter historyRevisionPrinter = new HistoryRevisionPrinter(
                GetConsolePrinter(),
                bIsLongFormat,
                format,
                GetXmlOutputConfig(cla));

            int returnCode = 0;
            string itemName;
            int limit = 0;

            // A limit of 0, which is also the value without --limit, prints every revision.
            if (bLimit)
               limit = int.Parse(cla["--limit"]);

            // Each argument is processed on its own, and a failure only sets the overall code to
            // 1.
            while ((itemName = cla.ReadArgument()) != null)
            {
                int itemReturnCode = RevisionHistory(
                    notifier,
                    itemName,
                    bProcessSymlinks,
                    bShowMovedDeleted,
                    limit,
                    historyRevisionPrinter,
                    UnityOrgResolver);
                if (itemReturnCode != 0)
                    returnCode = 1;
            }

            // Flushed before the usage check, so with XML output the document is still written
            // even when no argument was given.
            historyRevisionPrinter.FlushOutput();

            // Running without any item prints the usage text and returns 1.
            if (cla.ArgumentReadCount() == 0)
            {
                notifier.NotifyError(GetUsage(cla));
                returnCode = 1;
            }

            return returnCode;
        }

        /// <summary>
        /// Rewrites user placeholders into positional ones by replacing only the opening "{name",
        /// so alignment and format suffixes survive: "{changesetid,-5}{tab}{date:d}" becomes
        /// "{1,-5}\t{0:d}". The numbers follow the argument order of
        /// HistoryRevisionPrinter.PrintRevisionDisplay. Null or empty input yields an empty string.
        /// </summary>
        internal static string TranslateFormat(string format)
        {
            if (string.IsNullOrEmpty(format))
                return string.Empty;

            // "{hashalgorithm" is replaced before "{hash" because "{hash" is its prefix and would
            // otherwise turn it into "{14algorithm".
            return format
                .Replace("{tab}", "\t").Replace("{newline}", Environment.NewLine)
                .Replace("{date", "{0")
                .Replace("{changesetid", "{1")
                .Replace("{branch", "{2")
                .Replace("{markers", "{3")
                .Replace("{comment", "{4")
                .Replace("{owner", "{5")
                .Replace("{id", "{6")
                .Replace("{repository", "{7")
                .Replace("{server", "{8")
                .Replace("{repspec", "{9")
                .Replace("{datastatus", "{10")
                .Replace("{path", "{11")
                .Replace("{itemid", "{12")
                .Replace("{size", "{13")
                .Replace("{hashalgorithm", "{15")
                .Replace("{hash", "{14");
        }

        /// <summary>
        /// Loads one item's history, converts it to display rows, and prints the header and then
        /// the rows. A CmException from any step is reported through the notifier and becomes
        /// return code 1, while other exceptions propagate.
        /// </summary>
        static int RevisionHistory(
            ICmdNotifier notifier,
            string itemName,
            bool processSymlinks,
            bool showMovedDeleted,
            int limit,
            HistoryRevisionPrinter historyRevisionPrinter,
            IUnityOrgResolver unityOrgResolver)
        {
            IBaseCommands commands = new BaseCommandsImpl();

            List<RevisionDisplay> revisionDisplays = new List<RevisionDisplay>();

            try
            {
                bool bIsWorkspaceRevision = false;

                // Starting repository for resolving specs; on the spec path it is replaced by the
                // repository the spec names.
                RepositoryInfo repositoryInfo = GetCurrentRepository();

                ItemHistory itemHistory;
                RevisionInfo revisionInfo;

                if (IsRevisionSpec(itemName))
                {
                    SpecGenerator specGenerator =
                        new SpecGenerator(repositoryInfo);

                    SpecResolver specResolver = new SpecResolver();

                    BaseRevSpec itemRevSpec = specGenerator.GenRevSpec(
                        false, itemName, unityOrgResolver);

                    if (itemRevSpec == null)
                        specGenerator.ExceptIncorrectSpec(itemName);

                    revisionInfo = specResolver.GetObjectInfoFromSpec(
                        itemRevSpec) as RevisionInfo;

                    // A spec that resolves to something other than a revision also ends here,
                    // since the as-cast yields null.
                    if (revisionInfo == null)
                        throw new CmException(
                            "ITEM_REVISION_CANT_BE_FOUND_ON_CSET");

                    repositoryInfo = specResolver.GetRepInfo(
                        itemRevSpec.repSpec);

                    itemHistory = commands.GetRevisionHistory(
                        repositoryInfo, revisionInfo.ItemId);
                }
                else
                {
                    // With --symlink the name is used as typed; otherwise it goes through
                    // Platform.GetPath first.
                    string itemPath = processSymlinks ?
                        itemName : Platform.GetPath(itemName);

                    WorkspaceInfo wkInfo = commands.GetWorkspaceFromPath(
                        itemPath);

                    itemHistory = commands.GetRevisionHistory(
                        wkInfo, itemName, processSymlinks);

                    // Makes the header show the item under the current directory.
                    bIsWorkspaceRevision = true;

                    WorkspaceTreeNode wkTreeNode =
                        commands.GetWorkspaceTreeNodeFromPath(
                            wkInfo, itemPath);

                    // An item not found in the workspace tree leaves revisionInfo null, which
                    // empties the item id and skips the moved and removed lookups below.
                    revisionInfo = wkTreeNode == null ?
                        null : wkTreeNode.RevInfo;
                }

                string itemId = ((revisionInfo != null) ?
                    revisionInfo.ItemId.ToString() : string.Empty);

                revisionDisplays.AddRange(
                    GetRevisionDisplays(itemName, itemId, itemHistory));

                if (showMovedDeleted && revisionInfo != null)
                {
                    // Removed and moved entries come from two find queries on the item id. Only
                    // the first result set is read, and each row is cast to the matching
                    // realization type.
                    QueryResult removedQueryResult = commands.FindQuery(
                        repositoryInfo,
                        string.Format("find removed where itemid = {0}",
                            revisionInfo.ItemId),
                        null);

                    foreach (RemovedRealizationInfo info in removedQueryResult.Result[0])
                    {
                        revisionDisplays.Add(
                            RevisionDisplay.GetRemovedRevisionDiplay(
                                info,
                                repositoryInfo.GetRepSpec(),
                                itemName));
                    }

                    var movedQueryResult = commands.FindQuery(
                        repositoryInfo,
                        string.Format("find moved where itemid = {0}",
                            revisionInfo.ItemId),
                        null);

                    foreach (MoveRealizationInfo info in movedQueryResult.Result[0])
                    {
                        revisionDisplays.Add(
                            RevisionDisplay.GetMovedRevisionDiplay(
                                info,
                                repositoryInfo.GetRepSpec(),
                                itemName));
                    }
                }

                // The header is printed only after all rows are gathered, so an item that throws
                // above prints neither a header nor rows.
                historyRevisionPrinter.PrintHeader(
                    notifier, itemName, bIsWorkspaceRevision);

                // Sorted by local time with ties broken by changeset, so moved and removed entries
                // interleave chronologically with normal revisions.
                var entries = revisionDisplays
                    .OrderBy(r => r.LocalTimeStamp)
                    .ThenBy(r => r.Changeset);

                // Keeps the newest entries: with 10 entries and --limit 3, 7 are skipped and the
                // last 3 printed, while with --limit 20 Max gives 0 and all 10 are printed. The
                // sorted query is lazy, so Count and Skip each run the ordering.
                int revisionsToSkip = (limit == 0) ? 0 :
                    Math.Max(0, entries.Count() - limit);

                foreach (RevisionDisplay entry in entries.Skip(revisionsToSkip))
                {
                    historyRevisionPrinter.PrintRevisionDisplay(entry);
                }

                return 0;
            }
            catch (CmException e)
            {
                notifier.NotifyError(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Turns history revisions into display rows that share the same item name and id; a null
        /// history yields an empty list.
        /// </summary>
        static List<RevisionDisplay> GetRevisionDisplays(
            string itemName,
            string itemId,
            ItemHistory itemHistory)
        {
            List<RevisionDisplay> result = new List<RevisionDisplay>();

            if (itemHistory == null)
                return result;

            // Owner names are fetched in one batch for the history's server before the rows are
            // built.
            CacheOwnerNames(
                itemHistory.RepSpec.Server,
                itemHistory.Revisions);

            foreach (HistoryRevision revision in itemHistory.Revisions)
            {
                string branchName = "";

                // A branch id of -1, or one missing from the history's branch table, leaves the
                // branch name empty.
                if (revision.BranchId != -1)
                {
                    if (itemHistory.Branches.ContainsKey(revision.BranchId))
                    {
                        branchName = itemHistory.Branches[revision.BranchId].Name;
                    }
                }

                result.Add(RevisionDisplay.GetRevisionDiplay(
                    revision,
                    itemHistory.RepSpec,
                    itemName,
                    itemId,
                    branchName));
            }

            return result;
        }

        static void CacheOwnerNames(
            string server,
            List<HistoryRevision> revisions)
        {
            // Collects every revision's owner in order, repeats included.
            List<SEID> seids = new List<SEID>();

            foreach (HistoryRevision item in revisions)
                seids.Add(item.Owner);

            UserInfo.Get().CacheNamesFromSeidsOnServer(server, seids);
        }

        /// <summary>
        /// The prefix check is case-sensitive, so "Rev:" is treated as a workspace path.
        /// </summary>
        static bool IsRevisionSpec(string itemName)
        {
            return itemName.StartsWith("serverpath:")
                || itemName.StartsWith("rev:");
        }

        /// <summary>
        /// Default layout over three lines: date and time, changeset padded to 3 and branch to 26,
        /// then data status padded to 10, then comment padded to 77. The breaks are "\n" rather
        /// than Environment.NewLine.
        /// </summary>
        const string DEFAULT_FORMAT_STRING =
            "D:{0:d} {0:HH:mm} CS:{1,-3} B:{2,-26}\nDATA:{10,-10}\nC:{4,-77}";
    }
}
