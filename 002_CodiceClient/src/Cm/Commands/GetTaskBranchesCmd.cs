/*
 * Lists the branches linked to a task id and prints one formatted line per branch. Execute
 * validates the options and reads the task id. It rewrites named placeholders in a user format
 * into positional ones and can attach a date format to the date field. It then fetches results for
 * the current workspace through GetTaskBranchesCmdImpl. PrintResults supplies eleven values per
 * branch in a fixed order, which defines the placeholder numbers.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class GetTaskBranchesCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
	        return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_GETTASKBRANCHES");
        }

        protected override string DoGetUsage()
        {
	        return CmHelpLocalization.GetString(
                "CMD_USAGE_GETTASKBRANCHES");
        }

        protected override string DoGetHelp()
        {
	        return CmHelpLocalization.GetString(
                "CMD_HELP_GETTASKBRANCHES");
        }

        /// <summary>
        /// Returns 1 for a rejected option or a missing task id, and 0 otherwise, including when no
        /// branches are found.
        /// </summary>
        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string strError;
            if (!CheckCommandOptions.Check(cla,
                new string[] { "--format", "--dateformat" },
                out strError))
            {
                notifier.NotifyError(strError);
		        return 1;
	        }

            string strTaskId = cla.ReadArgument();
            if (strTaskId == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // With the default format, the name goes to {3}, the repository name to {8} and the
            // server to {9}, for example "br:/main/task1@rep:myrep@host:8084".
            const string DEFAULT_FORMAT = "br:{3}@rep:{8}@{9}";
            // The sample array has eleven values in the same order as the arguments PrintResults
            // passes.
            string format = FormatString.GetInfoFormatString(
                ReplaceUserFormat(cla["--format"]),
                DEFAULT_FORMAT,
                new object[] { 4, "Main branch", DateTime.Now, "/main", -1,
                "br:/main/FixBL187",
                "user", 1, "codice", "localhost:8084", "7" });

            string dateFormat = cla["--dateformat"];
            // Only a bare "{2}" is rewritten: with "yyyy-MM-dd" it becomes "{2:yyyy-MM-dd}". A
            // "{2:...}" already carrying its own format does not match and is left as written.
            if (dateFormat != null &&
                format.IndexOf("{2}") > -1)
            {
                format = format.Replace("{2}", string.Format("{{2:{0}}}", dateFormat));
            }

            WorkspaceInfo wkInfo = GetCurrentWorkspace(true);

            GetTaskBranchesCmdImpl cmdImpl = new GetTaskBranchesCmdImpl(notifier);

            var results = cmdImpl.GetTaskBranches(wkInfo, strTaskId);

            if (results == null || results.Count == 0)
                return 0;

            PrintResults(notifier, results, format);
            return 0;
        }

        /// <summary>
        /// Returns null for null or empty input so the default format is used. The replacements
        /// keep any suffix, so "{date:yyyy}" becomes "{2:yyyy}". "{parentid" must be replaced
        /// before "{parent", or it would turn into "{5id".
        /// </summary>
        string ReplaceUserFormat(string format)
        {
            if (format == null || format == string.Empty)
                return null;

            string replacedString = format.Replace("{tab}", "\t")
                                          .Replace("{newline}", Environment.NewLine)
                                          .Replace("{id", "{0")
                                          .Replace("{comment", "{1")
                                          .Replace("{date", "{2")
                                          .Replace("{name", "{3")
                                          .Replace("{parentid", "{4")
                                          .Replace("{parent", "{5")
                                          .Replace("{owner", "{6")
                                          .Replace("{repid", "{7")
                                          .Replace("{repname", "{8")
                                          .Replace("{repository", "{8")
                                          .Replace("{repserver", "{9")
                                          .Replace("{changeset", "{10");
            return replacedString;
        }

        static void PrintResults(ICmdNotifier notifier, 
            List<TaskBranchResult> results, string format)
        {
            foreach (TaskBranchResult result in results)
            {
                notifier.NotifyMessage(string.Format(
                format,
                result.Branch.Id,
                result.Branch.Comment,
                result.Branch.LocalTimeStamp,
                result.Branch.Name,
                result.Branch.ParentBranch,
                GetParentBranchName(result),
                GetBranchOwner(result),
                result.Repository.Id,
                result.Repository.Name,
                ResolveServer.ToDisplayString(result.Repository.Server),
                result.Branch.Changeset));
            }
        }

        /// <summary>
        /// Derives the parent name by cutting the branch's own name at its last slash, so
        /// "/main/task1" gives "br:/main". A branch whose ParentBranch is -1 gives just "br:".
        /// </summary>
        static string GetParentBranchName(TaskBranchResult result)
        {
            string parentBranchName = string.Empty;
            if (result.Branch.ParentBranch != -1)
            {
                int lastSlashIndex = result.Branch.Name.LastIndexOf("/");
                parentBranchName = result.Branch.Name.Substring(0, lastSlashIndex);
            }

            return string.Format("br:{0}", parentBranchName);
        }

        /// <summary>
        /// Resolves the owner's display name through the default server; any failure falls back to
        /// the raw owner data.
        /// </summary>
        static string GetBranchOwner(TaskBranchResult result)
        {
            try
            {
                return UserInfo.Get().GetNameFromSeidOnDefaultServer(result.Branch.Owner);
            }
            catch
            {
                return result.Branch.Owner.Data;
            }
        }
    }
}
