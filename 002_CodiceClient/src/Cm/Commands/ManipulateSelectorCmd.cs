/*
 * Prints a workspace's selector after optionally pinning each branch rule to the latest changeset
 * at a given date. Execute finds the workspace for the path argument, which defaults to the
 * current directory. It checks that the selector text resolves and loads the selector. Manipulate
 * then rewrites the branch rules in place, and the inherited WriteTextFromWorkspaceSelector writes
 * the result.
 */
using System;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.CM.Common.Selectors;
using Codice.Utils;
using Codice.Client.Commands;
using Codice.Client.BaseCommands;

namespace Codice.Client.Cm.Commands
{
    class ManipulateSelectorCmd : ShowSelectorCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_MANIPULATESELECTOR");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                "CMD_USAGE_MANIPULATESELECTOR");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_MANIPULATESELECTOR");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            string[] aCmdOptions = new string[]
            {
                "--equivalent",
                "--atdate",
            };

            string sMessage;
            if (!CheckCommandOptions.Check(cla, aCmdOptions, out sMessage))
            {
                cmdNotifier.NotifyError(sMessage);
                return 1;
            }

            string path = cla.ReadArgument();

            // With no argument, the current directory, passed through Platform.GetPath, is used.
            if (cla.ArgumentReadCount() == 0)
                path = Platform.GetPath(CurrentDirectory.Get());

            IWorkspaceHandler wkHandler =
                CmConnection.Get().GetWorkspaceHandler();

            WorkspaceInfo wkInfo = GetWorkspaceFromArgument(wkHandler, path);

            if (wkInfo == null)
            {
                throw new CmException("ISNOT_WK", path);
            }

            cmdNotifier.NotifyMessage(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.FormatInfoWkItemSelector, wkInfo.Name));

            bool bEqSpec = cla["--equivalent"] != null;

            string sDate = cla["--atdate"];

            ISelectorHandler selectorHandler =
                CmConnection.Get().GetSelectorHandler();

            // The text is only used as a check: a null result ends the command with exit code 1
            // before the selector is loaded.
            string selectorText = selectorHandler.GetSelectorText(wkInfo);

            if (selectorText == null)
            {
                cmdNotifier.NotifyError(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ErrorResolvingWkItemSelector));
                return 1;
            }

            WorkspaceSelector wkSelector = selectorHandler.GetSelector(
                wkInfo, bEqSpec);

            // Changes wkSelector in place, so it must run before the selector is written out.
            Manipulate(cmdNotifier, wkInfo, wkSelector, sDate);

            WriteTextFromWorkspaceSelector(wkSelector);

            cmdNotifier.NotifyMessage(string.Empty);

            return 0;
        }

        /// <summary>
        /// In every repository selector, each item rule that has a branch gets its changeset
        /// replaced by the latest changeset on that branch at the date. Without --atdate nothing
        /// changes. Items without a branch keep their values, and so do branches with no changeset
        /// by that date.
        /// </summary>
        static void Manipulate(
            ICmdNotifier notifier,
            WorkspaceInfo wkInfo,
            WorkspaceSelector selector,
            string date)
        {
            foreach (RepositorySelector repsel in selector.Selectors)
            {
                foreach (ItemSelector item in repsel.items)
                {
                    BranchSelector branch = item.branch;
                    if (branch == null)
                    {
                        continue;
                    }

                    if (String.IsNullOrEmpty(date))
                    {
                        continue;
                    }

                    string changesetAtDate = GetChangesetAtDate(
                        notifier, date, branch.name, wkInfo, repsel.name, null);

                    if (!String.IsNullOrEmpty(changesetAtDate))
                    {
                        branch.changeset = changesetAtDate;
                    }
                }
            }
        }

        /// <summary>
        /// Runs a find query for changesets on the branch up to the date and returns the highest id
        /// as "cs:&lt;id&gt;", or null when none matched. Only the first result list is read.
        /// Example: ids 12, 40 and 33 give "cs:40".
        /// </summary>
        static string GetChangesetAtDate(
            ICmdNotifier notifier,
            string date,
            string branch,
            WorkspaceInfo wkInfo,
            string repository,
            IUnityOrgResolver unityOrgResolver)
        {
            FindQueryCmdImpl findQueryCmdImpl = new FindQueryCmdImpl(wkInfo, notifier, null);
            QueryResult result = findQueryCmdImpl.FindQuery(
                String.Format(
                    "find changesets where date <= '{0}' and branch = '{1}' on repository '{2}'",
                    date,
                    branch,
                    repository),
                unityOrgResolver);

            System.Collections.IList changesets = result.Result[0];

            if (changesets.Count < 1)
                return null;

            long maxChangesetId = 0;

            foreach (ChangesetInfo info in changesets)
            {
                long changesetId = info.ChangesetId;
                if (changesetId > maxChangesetId)
                {
                    maxChangesetId = changesetId;
                }
            }
            return ("cs:" + maxChangesetId.ToString());
        }
    }
}
