/*
 * Adds ignore patterns to a filter through FilterWriter, or takes them out of it with --remove.
 * The filter is that of the workspace named by --workspace, or with --allworkspaces the filter
 * shared by all workspaces. An exception raised while checking options, resolving the workspace or
 * writing the patterns is caught, its message is printed and -1 is returned; option and usage
 * errors return 1.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.BaseCommands;

namespace Codice.Client.Cm.Commands
{
    class AddIgnorePatternCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return string.Empty;
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ADDIGNOREPATTERN");
        }

        protected override string DoGetHelp()
        {
            return string.Empty;
        }

        public override int Execute(CommandLineArguments cla)
        {
            // Wildcard expansion is turned off before any argument is read, so patterns such as
            // "*.obj" reach FilterWriter as typed instead of as lists of matching files.
            cla.DontExpandWildcards();

            ICmdNotifier notifier = this;

            List<string> category_options = new List<string>(new string[] { 
            "--workspace", "--allworkspaces", "--remove"});

            try
            {
                string err;

                if (!CheckCommandOptions.Check(cla, category_options, out err))
                {
                    notifier.NotifyError(err);
                    return 1;
                }

                string sWkPath = GetWkPath(cla);

                FilterMode mode = GetFilterMode(cla);
                bool bRemove = GetRemovePatterns(cla);

                WorkspaceInfo wkInfo = GetWorkspaceInfo(sWkPath);

                // Workspace mode needs a workspace: when --workspace is missing or empty,
                // GetWorkspaceInfo yields null and the usage text is shown. In AllWorkspaces mode
                // a null wkInfo is passed on as it is.
                if (mode == FilterMode.Workspace && wkInfo == null)
                {
                    notifier.NotifyError(GetUsage(cla));
                    return 1;
                }

                List<string> listPatterns = new List<string>();

                string sPattern;
                // An empty pattern list is not rejected; it is passed to FilterWriter as an empty
                // array.
                while ((sPattern = cla.ReadArgument()) != null)
                {
                    listPatterns.Add(sPattern);
                }

                if (bRemove)
                {
                    FilterWriter.RemovePatterns(
                        listPatterns.ToArray(), FilterTypes.Ignore, mode, wkInfo);
                }
                else
                {
                    FilterWriter.AddPatterns(
                        listPatterns.ToArray(), FilterTypes.Ignore, mode, wkInfo);
                }

                return 0;
            }
            catch (Exception e)
            {
                notifier.NotifyMessage(e.Message);
                return -1;
            }
        }

        string GetWkPath(CommandLineArguments cla)
        {
            return cla["--workspace"];
        }

        FilterMode GetFilterMode(CommandLineArguments cla)
        {
            // --allworkspaces wins whenever it is present, even with --workspace also given; the
            // workspace is still resolved in that case but only required in Workspace mode.
            return cla["--allworkspaces"] != null ? FilterMode.AllWorkspaces : FilterMode.Workspace;
        }

        WorkspaceInfo GetWorkspaceInfo(string wkPath)
        {
            return string.IsNullOrEmpty(wkPath) ? null : GetWorkspaceFromPath(wkPath);
        }

        bool GetRemovePatterns(CommandLineArguments cla)
        {
            return cla["--remove"] != null;
        }
    }
}
