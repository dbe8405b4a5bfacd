/*
 * Runs a query typed on the command line against a repository. Execute checks the options, then
 * finds the repository either from --repository or from the workspace that holds the current
 * directory. It joins the remaining arguments into the query text and rewrites each SolveUser(...)
 * and SolvePath(...) call into a user or item identifier. It then passes the query to the item
 * handler of that repository's server. Any failure is reported through the notifier and returns 1;
 * success returns 0.
 */
using System;
using System.Text.RegularExpressions;

using Codice.Client.BaseCommands;

using Codice.CM.Common;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;

using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class QueryCmd : BaseConsoleCmd, ICommand
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_QUERY");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_QUERY");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_QUERY");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] optionsForCommand = new string[] {
                "--repository",
                "--solveuser",
                "--solvepath",
                "--outputfile",
                "--columnwidth",
                "--nocolumnname",
                "--columnseparator" };

            // Options are checked first, so a bad option fails before any workspace or server
            // lookup is made.
            if (!CheckCommandOptions.Check(
                cla, optionsForCommand, out string strErrorMessage))
            {
                notifier.NotifyError(strErrorMessage);
                return 1;
            }

            string strRepository = cla["--repository"];

            RepositoryInfo repo = null;

            // With no --repository, the repository comes from the workspace holding the current
            // directory, and a null result fails the command.
            if (strRepository == null)
            {
                IWorkspaceTreeHandler treeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
                string strCurrentDirectory = CurrentDirectory.Get();

                repo = treeHandler.GetRepositoryFromPath(
                    GetWorkspaceFromPath(strCurrentDirectory, false), Platform.GetPath(strCurrentDirectory));

                if (repo == null)
                {
                    notifier.NotifyError(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.RepositoryNotAvailable));
                    return 1;
                }
            } else
            {
                repo = BuildBaseCommands().GetRepositoryInfo(
                    strRepository, UnityOrgResolver);
            }

            string strQuery = string.Empty;

            // Wildcards are kept literal, so "select * from ..." is not taken for file names.
            cla.DontExpandWildcards();

            string strArgument = null;
            // Each argument is appended as it is, with nothing inserted between arguments.
            while ((strArgument = cla.ReadArgument()) != null)
                strQuery += strArgument;

            // A read count of zero means no query text followed the options, so usage is shown
            // instead.
            if (cla.ArgumentReadCount() == 0)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            try
            {
                WorkspaceInfo tmpWkInfo = GetCurrentWorkspace(false);

                // Solver failures throw CmException, which the catch below turns into an error
                // message and exit code 1.
                strQuery = Parse(strQuery);

                CmConnection.Get().GetItemHandler(repo.Server).ExecuteQuery(repo.Id, strQuery);
                return 0;
            }
            catch (Exception e)
            {
                notifier.NotifyError(Localization.GetCorrectExceptionMessage(e.Message));
                return 1;
            }
        }

        /// <summary>
        /// User calls are rewritten before path calls, and matching ignores case, so "solveuser
        /// (bob)" is also replaced.
        /// </summary>
        static string Parse(string query)
        {
            query = SubstituteRegularExpression(
                @"SolveUser[ ]*[(]([^)]+)[)]", query, SolveUserName);

            query = SubstituteRegularExpression(
                @"SolvePath[ ]*[(]([^)]+)[)]", query, SolvePath);

            return query;
        }

        /// <summary>
        /// The path is normalized, then looked up in the tree of the workspace that contains it.
        /// The result is the item id of the node's revision as text, and a path with no tree node
        /// throws ITEM_NOT_FOUND.
        /// </summary>
        static string SolvePath(string path)
        {
            path = Platform.GetPath(path);

            WorkspaceTreeNode node = CmConnection.Get().GetWorkspaceTreeHandler().WkGetWorkspaceTreeNode(
                CmConnection.Get().GetWorkspaceHandler().GetWorkspaceFromPath(path), path);

            if (node == null)
                throw new CmException("ITEM_NOT_FOUND", path);

            return node.RevInfo.ItemId.ToString();
        }

        static string SolveUserName(string name)
        {
            // The lookup is retried with the flag set to true only when the false lookup finds
            // nothing.
            SEID result = UserInfo.Get().GetSeidFromNameOnDefaultServer(name, false);

            if (result == null)
                result = UserInfo.Get().GetSeidFromNameOnDefaultServer(name, true);

            if (result == null)
                throw new CmException("SECURITY_USER_GROUP_UNKNOWN", name);

            return result.Data;
        }

        /// <summary>
        /// Group 1 is the text inside the parentheses. Replace swaps every copy of the matched call
        /// at once, and the search restarts from the beginning. For example, "SolvePath(a) or
        /// SolvePath(a)" calls the solver once for "a". The loop ends when no match remains.
        /// </summary>
        static string SubstituteRegularExpression(
            string pattern, string query, SolveParameterDelegate solver)
        {
            Regex r = new Regex(
                pattern,
                RegexOptions.IgnoreCase);

            Match mFinding = r.Match(query);

            while (mFinding.Success)
            {
                query = query.Replace(
                    mFinding.Value,
                    solver(mFinding.Groups[1].ToString()));

                mFinding = r.Match(query);
            }

            return query;
        }
    }
}
