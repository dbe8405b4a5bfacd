/*
 * Runs the find-changed command: it checks the options, builds the output format and a set of
 * search flags, and hands the workspace and path to FindChangedCmdImpl with this command as its
 * notifier. DoDisplayObject formats each ChangedItem it receives with mFormat, so Execute must set
 * mFormat before any item is shown. In that format, {0} is the item path and {1} is the numeric
 * status.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class FindChangedCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_FINDCHANGED");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_FINDCHANGED");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_FINDCHANGED");
        }

        public override int Execute(CommandLineArguments cla)
        {
            // The command itself is the notifier, so errors here and output from the
            // implementation both go through this class.
            ICmdNotifier notifier = this;

            string[] optionsList = {
                "--checkcontent",
                "-R",
                "-r",
                "--recursive",
                "--onlychanged",
                "--format"
            };

            string error;
            // An option outside optionsList makes the check fail; the error is reported and
            // CommandFailed is returned before any workspace lookup.
            if (!CheckCommandOptions.Check(cla, optionsList, out error))
            {
                notifier.NotifyError(error);
                return ExitCode.CommandFailed;
            }

            // A user --format replaces the default that prints only the path. The two values after
            // the default match the two arguments DoDisplayObject passes to string.Format.
            mFormat = FormatString.GetInfoFormatString(
                cla["--format"],
                DEFAULT_FORMAT_STRING,
                "path", 1);

            // The first positional argument is the path to search; without one the current
            // directory is used.
            string path = cla.ReadArgument();

            if (path == null)
                path = CurrentDirectory.Get();

            // The flags are combined with OR, so options add up; for example, -r plus
            // --onlychanged gives RecurseInfinite | OnlyChanged.
            FindChangedModifiers modifiers = FindChangedModifiers.None;

            if (cla.IsRecursive())
            {
                modifiers |= FindChangedModifiers.RecurseInfinite;
            }

            if (cla["--checkcontent"] != null)
            {
                modifiers |= FindChangedModifiers.CheckContent;
            }

            if (cla["--onlychanged"] != null)
            {
                modifiers |= FindChangedModifiers.OnlyChanged;
            }

            WorkspaceInfo wkInfo = GetWorkspaceFromPath(path);

            Codice.Client.BaseCommands.FindChangedCmdImpl findChangedCmd =
                new Codice.Client.BaseCommands.FindChangedCmdImpl(notifier);

            findChangedCmd.FindChanged(wkInfo, path, modifiers);

            return ExitCode.Success;
        }

        protected override void DoDisplayObject(object obj)
        {
            // Objects that are not a ChangedItem are skipped without output.
            ChangedItem changedItem = obj as ChangedItem;

            if (changedItem == null)
                return;

            WorkspaceTreeNode wkNode = changedItem.WkNode;
            // The status starts as Changed and becomes Added only for a checked-out node whose
            // ParentId is -1; any other checked-out node becomes CheckedOut. A missing node or
            // missing RevInfo keeps Changed.
            Status status = Status.Changed;

            if (wkNode != null && wkNode.RevInfo != null && wkNode.RevInfo.CheckedOut)
            {
                if (wkNode.RevInfo.ParentId == -1L)
                    status = Status.Added;
                else
                    status = Status.CheckedOut;
            }

            // The status is passed as its int value, so a custom format shows it as a number
            // through {1}.
            NotifyMessage(
                string.Format(
                    mFormat,
                    changedItem.Path,
                    (int)status));
        }

        /// <summary>
        /// This stays empty until Execute sets it.
        /// </summary>
        string mFormat = string.Empty;

        public FindChangedCmd()
        {
        }

        const string DEFAULT_FORMAT_STRING = "{0}";
    }
}
