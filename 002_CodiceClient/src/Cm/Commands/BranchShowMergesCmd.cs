/*
 * Prints, for each path given on the command line, the branch that BranchCmdImpl reports as
 * needing a merge for that path. Each line follows a user format whose named placeholders are
 * first rewritten to numbered ones, or the default "br:{3}@rep:{9}@{10}". An optional date format
 * is then spliced into placeholder {2}. Results are printed in argument order, and paths with no
 * result are skipped.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;

using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common.Threading;

namespace Codice.Client.Cm.Commands
{
    class BranchShowMergesCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_BRANCH_SHOWMERGES");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_BRANCH_SHOWMERGES");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_BRANCH_SHOWMERGES");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] optionNames = new string[] {
                "--format",
                "--dateformat" };

            string good;
            if (!CheckCommandOptions.Check(cla, optionNames, out good))
            {
                notifier.NotifyError(good);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            List<string> argumentPathsList = new List<string>();
            string currentArgumentPath;
            // ReadArgument returns null once the arguments run out, so the loop collects every
            // remaining positional argument.
            while ((currentArgumentPath = cla.ReadArgument()) != null)
            {
                argumentPathsList.Add(currentArgumentPath);
            }

            if (cla.ArgumentReadCount() == 0)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // The sample array gives one value for each of the eleven placeholders {0} to {10}, in
            // the same order that PrintResults supplies real values.
            string format = FormatString.GetInfoFormatString(
                ReplaceUserFormat(cla["--format"]),
                DEFAULT_FORMAT,
                new object[]
                {
                    4,
                    "Main branch",
                    DateTime.Now,
                    "/main",
                    "T",
                    -1,
                    "br:/main/FixBL187",
                    "user",
                    1,
                    "codice",
                    "localhost:8084"
                });

            string dateFormat = cla["--dateformat"];

            if (dateFormat != null)
            {
                // Only a bare "{2}" gets the date format. For example, with "yyyy-MM-dd" it
                // becomes "{2:yyyy-MM-dd}". A placeholder that already carries its own format,
                // such as "{2:d}", is left as it is.
                if (format.IndexOf("{2}") > -1)
                {
                    format = format.Replace(
                        "{2}",
                        string.Format("{{2:{0}}}", dateFormat));
                }
            }

            WorkspaceInfo wkInfo = GetCurrentWorkspace(true);

            BranchCmdImpl impl = new BranchCmdImpl(notifier);

            Dictionary<string, MergeNeededBranchResult> mergeNeededBranches =
                impl.GetMergeNeededBranches(wkInfo, argumentPathsList);

            PrintResults(notifier, mergeNeededBranches, argumentPathsList, format);
            return 0;
        }

        /// <summary>
        /// The order of the replacements matters. "{parentid" must be replaced before "{parent", or
        /// "{parentid}" would become "{6id}" and no longer be a valid placeholder. A worked
        /// example: "{name}@{repserver}" becomes "{3}@{10}". A null or empty format returns null.
        /// </summary>
        static string ReplaceUserFormat(string format)
        {
            if (string.IsNullOrEmpty(format))
                return null;

            return format.Replace("{tab}", "\t").
                Replace("{newline}", System.Environment.NewLine).
                Replace("{id", "{0").
                Replace("{comment", "{1").
                Replace("{date", "{2").
                Replace("{name", "{3").
                Replace("{type", "{4").
                Replace("{parentid", "{5").
                Replace("{parent", "{6").
                Replace("{owner", "{7").
                Replace("{repid", "{8").
                Replace("{repname", "{9").
                Replace("{repository", "{9").
                Replace("{repserver", "{10");
        }

        void PrintResults(
            ICmdNotifier notifier,
            Dictionary<string, MergeNeededBranchResult> results,
            List<string> paths,
            string format)
        {
            // With no results nothing is printed. Otherwise paths are visited in the order given,
            // so a path listed twice prints twice.
            if (results == null || results.Count == 0)
                return;

            foreach (string path in paths)
            {
                MergeNeededBranchResult result;
                if (!results.TryGetValue(path, out result))
                {
                    continue;
                }

                // The argument order here fixes the meaning of {0} to {10} that ReplaceUserFormat
                // maps names onto. The type field is always "T".
                string brInfo = string.Format(format,
                    result.Branch.Id,
                    result.Branch.Comment,
                    result.Branch.LocalTimeStamp,
                    result.Branch.Name,
                    "T",
                    result.Branch.ParentBranch,
                    GetParentBranchName(result.Branch),
                    GetBranchOwner(result.Branch),
                    result.RepId,
                    result.RepName,
                    ResolveServer.ToDisplayString(result.RepServer)
                    );

                notifier.NotifyMessage(brInfo);
            }
        }

        /// <summary>
        /// The parent name is the branch name up to its last slash. For example, "/main/task1"
        /// gives "br:/main". A branch whose ParentBranch is -1 gives just "br:".
        /// </summary>
        static string GetParentBranchName(BranchInfo brInfo)
        {
            string parentBranchName = string.Empty;

            if (brInfo.ParentBranch != -1)
            {
                int index = brInfo.Name.LastIndexOf("/");

                parentBranchName = brInfo.Name.Substring(0, index);
            }

            return string.Format("br:{0}", parentBranchName);
        }

        /// <summary>
        /// When the owner cannot be resolved on the default server, the raw SEID data is shown
        /// instead.
        /// </summary>
        static string GetBranchOwner(BranchInfo brInfo)
        {
            try
            {
                return UserInfo.Get().GetNameFromSeidOnDefaultServer(brInfo.Owner);
            }
            catch (Exception)
            {
                return brInfo.Owner.Data;
            }
        }

        const string DEFAULT_FORMAT = "br:{3}@rep:{9}@{10}";
    }
}
