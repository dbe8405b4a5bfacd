/*
 * Prints the selector of a workspace to the console, finding the workspace from a path argument
 * or, when none is given, the current directory. Execute checks options, resolves the workspace
 * through the connection's workspace handler, prints a header with its name, then asks the
 * selector handler for the selector text. Without --equivalent that text is printed as stored.
 * With --equivalent a parsed WorkspaceSelector is fetched and WriteTextFromWorkspaceSelector
 * renders it as rep, path, br, label, co and shelve lines. Exit code 0 means the selector was
 * printed; 1 means bad options or a selector that could not be loaded.
 */
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Common.Selectors;
using Codice.Client.BaseCommands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    class ShowSelectorCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_SHOWSELECTOR");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_SHOWSELECTOR");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_SHOWSELECTOR");
        }

        public override int Execute(CommandLineArguments cla)
        {
            string errorMessage;
            // Only "--equivalent" is accepted; any other option makes Check fail, so the command
            // returns 1 before any workspace lookup.
            string[] allowedOptions =
            {
                "--equivalent"
            };
            if (!CheckCommandOptions.Check(cla, allowedOptions, out errorMessage))
            {
                this.NotifyError(errorMessage);
                return 1;
            }

            // Read path
            string path = cla.ReadArgument(); // first param is path
            // When no positional argument was read, the current directory is used, so running the
            // command inside a workspace needs no arguments.
            if (cla.ArgumentReadCount() == 0)
            {
                path = Platform.GetPath(CurrentDirectory.Get());
            }

            IWorkspaceHandler workspaceHandler = CmConnection.Get().GetWorkspaceHandler();
            WorkspaceInfo wkInfo = GetWorkspaceFromArgument(workspaceHandler, path);
            // A path outside any workspace is reported by throwing a CmException with the
            // "ISNOT_WK" key and the path, not by an exit code.
            if (wkInfo == null)
                throw new CmException("ISNOT_WK", path);

            this.NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MESSAGE_SHOWSELECTOR_HEADER, wkInfo.Name));

            // The option acts as a flag: only its presence is checked, and any value given with it
            // is ignored.
            bool equivalentFormat = cla["--equivalent"] != null;

            var selectorHandler = CmConnection.Get().GetSelectorHandler();
            string strSelector = selectorHandler.GetSelectorText(wkInfo);

            // This check comes before the format choice, so a selector whose text cannot be loaded
            // is not rendered in the equivalent format either.
            if (strSelector == null)
            {
                this.NotifyMessage(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.MESSAGE_SELECTOR_CANNOT_LOAD));
                return 1;
            }

            if (!equivalentFormat)
            {
                this.NotifyMessage(strSelector);
            }
            else
            {
                var wkSelector = selectorHandler.GetSelector(wkInfo, true);
                WriteTextFromWorkspaceSelector(wkSelector);
            }
            this.NotifyMessage(string.Empty);

            return 0;
        }

        /// <summary>
        /// Writes one block per repository: a rep line, with a mount part only when mount is set,
        /// then for each path an indented path line followed by its rules. A blank line follows
        /// each path and each repository. For example, repository "r" mounted at "/" with a
        /// recursive path "/" on branch "/main" at changeset "5" gives rep "r" mount "/", then path
        /// "/", then br "/main" changeset "5".
        /// </summary>
        protected void WriteTextFromWorkspaceSelector(WorkspaceSelector selector)
        {
            foreach (var repSelector in selector.Selectors)
            {
                NotifyMessage(string.Format(@"rep ""{0}"" {1}",
                    repSelector.name, repSelector.mount != null ? string.Format(@"mount ""{0}""", repSelector.mount) : string.Empty));

                foreach (var pathSelector in repSelector.items)
                {
                    NotifyMessage(string.Format(@"  path ""{0}"" {1}",
                        pathSelector.path, pathSelector.recursive ? string.Empty : "norecursive"));

                    if (pathSelector.branch != null)
                    {
                        // The branch rule is assembled piece by piece through NotifyMessageWrite;
                        // revno, changeset and cutinheritance are each added only when non-null.
                        NotifyMessageWrite(string.Format(@"    br ""{0}""", pathSelector.branch.name));
                        if (pathSelector.branch.revno != null) NotifyMessageWrite(string.Format(@" revno ""{0}""", pathSelector.branch.revno));
                        if (pathSelector.branch.changeset != null) NotifyMessageWrite(string.Format(@" changeset ""{0}""", pathSelector.branch.changeset));
                        if (pathSelector.branch.cutInheritance != null) NotifyMessageWrite(string.Format(@" cutinheritance ""{0}""", pathSelector.branch.cutInheritance));
                    }
                    if (pathSelector.label != null && pathSelector.label.name != null)
                    {
                        // The label's indent depends on whether a branch rule was just written:
                        // four spaces after one, two otherwise.
                        var spaces = pathSelector.branch != null ? "    " : "  ";
                        NotifyMessage(string.Format(spaces + @"label ""{0}""", pathSelector.label.name));
                    }
                    // Checkout and shelve lines are written only when both the rule and its name
                    // are non-null.
                    if (pathSelector.checkout != null && pathSelector.checkout.name != null)
                    {
                        NotifyMessage(string.Format(@"  co ""{0}""", pathSelector.checkout.name));
                    }
                    if (pathSelector.shelve != null && pathSelector.shelve.name != null) NotifyMessage(string.Format(@"  shelve ""{0}""", pathSelector.shelve.name));
                    NotifyMessage(string.Empty);
                }
                NotifyMessage(string.Empty);
            }
        }
    }
}
