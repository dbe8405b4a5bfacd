/*
 * Runs the find-checkedout command: it validates --format and --basePath and builds the output
 * format. It then passes the workspace found from the current directory, plus an optional path
 * filter, to FindCheckedoutCmdImpl with this command as notifier. DoDisplayObject receives object
 * arrays holding a RepositoryInfo and a RevisionCheckoutInfo. It fills eight format arguments in
 * this order: date, user, workspace spec, machine, path, branch spec, revision spec and numeric
 * status.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Utils;
using System;

namespace Codice.Client.Cm.Commands
{
    internal class FindCheckedoutCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_FINDCHECKEDOUT");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_FINDCHECKEDOUT");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_FINDCHECKEDOUT");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] optionsList = {
                "--format",
                "--basePath"
            };

            string error;
            if (!CheckCommandOptions.Check(cla, optionsList, out error))
            {
                notifier.NotifyError(error);
                return ExitCode.CommandFailed;
            }

            // The values after the default line up, in order, with the eight arguments
            // DoDisplayObject passes to string.Format, so {0} is a date and {7} is an int.
            mFormat = FormatString.GetInfoFormatString(
                cla["--format"],
                DEFAULT_FORMAT_STRING,
                DateTime.Now, "owner",
                "wkspec", "clientmachine",
                "path", "branch",
                "revid", 1);

            // The workspace always comes from the current directory, even when --basePath points
            // elsewhere.
            WorkspaceInfo wkInfo = GetWorkspaceFromPath(CurrentDirectory.Get());

            string pathFilter = cla["--basePath"];

            // The filter is converted with Platform.GetPath only when given; otherwise it stays
            // null.
            if (pathFilter != null)
                pathFilter = Platform.GetPath(pathFilter);

            FindCheckedoutCmdImpl findCheckedOut = new FindCheckedoutCmdImpl(notifier);
            findCheckedOut.FindCheckedout(wkInfo, pathFilter);
            return ExitCode.Success;
        }

        protected override void DoDisplayObject(object obj)
        {
            // The casts expect an object[] with the repository at index 0 and the checkout info at
            // index 1.
            RepositoryInfo repInfo = ((object[])obj)[0] as RepositoryInfo;
            RevisionCheckoutInfo revInfo = (RevisionCheckoutInfo)((object[])obj)[1];
            string path;
            // When the checkout has no workspace path, a localized placeholder text is printed in
            // its place.
            if (revInfo.wkPath != null)
                path = revInfo.wkPath;
            else
                path = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.UnsupportedWkPath);
            string rep = string.Format("rep:{0}", repInfo.GetRepSpec().ToDisplayString());
            // These defaults apply when there is no revision info: status Added, the current time,
            // the current user, changeset text "CO" and id -1. When revision info exists, all five
            // are replaced by its values.
            Status status = Status.Added;
            DateTime date = DateTime.Now;
            string user = UserInfo.Get().GetCurrentUserName();
            string changeset = "CO";
            long id = -1;

            if (revInfo.revInfo != null)
            {
                status = Status.CheckedOut;
                date = revInfo.revInfo.LocalTimeStamp;
                user = UserInfo.Get().GetNameFromSeidOnDefaultServer(revInfo.revInfo.Owner);
                changeset = revInfo.revInfo.ChangesetToString();
                id = revInfo.revInfo.Id;
            }

            // The workspace spec becomes "wk:<name>@<machine>". The branch spec becomes
            // "#br:<branch>#<changeset>@rep:<repspec>", for example "#br:main#CO@rep:<repspec>"
            // for an item with no revision. The revision spec becomes
            // "rev:revid:<id>@rep:<repspec>".
            NotifyMessage(
                string.Format(mFormat,
                    date, user,
                    string.Format("wk:{0}@{1}", revInfo.wkInfo.Name, CmEnvironment.MachineName),
                    CmEnvironment.MachineName, path,
                    string.Format("#br:{0}#{1}@{2}", revInfo.brInfo.Name, changeset, rep),
                    string.Format("rev:revid:{0}@{1}", id, rep),
                    (int)status));
        }

        string mFormat = string.Empty;

        public FindCheckedoutCmd()
        {
        }

        const string DEFAULT_FORMAT_STRING = "{0:d} {0:HH:mm} {1,-10} {2, -15} {3} {4}{5}";
    }
}
