/*
 * Implements a console command that reads its options and up to two positional arguments (a mode
 * and a repository spec), then resolves a repository and hands the work to BrExCmdImpl. With no
 * mode it asks for the explorer data set of the repository only. Any given mode also needs a
 * workspace. "tree" writes the explorer tree, and every other mode serializes a layout using the
 * --tree path.
 */
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.BaseCommands;

using Codice.Client.Common.Threading;

namespace Codice.Client.Cm.Commands
{
    internal class BrExCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return "Get BrEx data for the current workspace repository";
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_BREX");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_BREX");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] optionNames = new string[] {
                "tree",
                "layout",
                "--tree",
                "--outputfile",
                "--wk"
            };

            string good;
            // Any unrecognised option stops the command with exit code 1, after printing the
            // checker's message and the usage text.
            if (!CheckCommandOptions.Check(cla, optionNames, out good))
            {
                notifier.NotifyError(good);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // The first positional argument selects the mode. The second is an optional repository
            // spec, and both are read before anything is resolved.
            string componentName = cla.ReadArgument();
            string registeredRepositoryArg = cla.ReadArgument();

            SpecGenerator generator = new SpecGenerator();
            RepositorySpec repSpec = generator.GenRepositorySpec(false, registeredRepositoryArg, UnityOrgResolver);

            RepositoryInfo repInfo = new SpecResolver(GetCurrentRepository())
                .GetRepInfo(repSpec);

            // A repository that cannot be resolved is reported as not being in a workspace, using
            // the current directory in the message.
            if (repInfo == null)
            {
                throw new CmException("ISNOT_WK",
                    CurrentDirectory.Get());
            }

            BrExCmdImpl brExCmd = new BrExCmdImpl(notifier);

            /*if it's just the default command*/
            if (string.IsNullOrEmpty(componentName))
            {
                brExCmd.GetExplorerDataSet(repInfo);
                return 0;
            }

            // An explicit --wk path wins. Without it, the workspace path is derived from the
            // arguments by the base class.
            string workspaceParentPath = cla["--wk"] != null ?
                Client.Common.Platform.GetPath(cla["--wk"]) : GetWorkspacePath(cla);
            WorkspaceInfo wkInfo = GetWorkspaceFromPath(workspaceParentPath, true);
            string outputFile = cla["--outputfile"];

            if (componentName == "tree")
            {
                brExCmd.GetExplorerTree(wkInfo, repInfo, outputFile);
                return 0;
            }

            // Any mode other than "tree" reaches this point, so "layout" and unknown names alike
            // serialize the layout.
            string treePath = cla["--tree"];
            brExCmd.SerializeLayoutToFile(repInfo, treePath, outputFile);

            return 0;
        }
    }
}
