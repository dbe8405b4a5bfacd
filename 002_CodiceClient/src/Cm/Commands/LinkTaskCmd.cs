/*
 * Links tasks to an object, removes such links, or lists the tasks or changesets linked, depending
 * on flags. Execute needs an object spec and a task spec and requires the current directory to be
 * inside a workspace. --tasklist prints the tasks for the object. Otherwise --changesetlist prints
 * the specs of the changesets found for the object and task. Without either, LinkTaskCmdImpl links
 * the task, or unlinks it with --remove, together with any further positional task specs.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Config = Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.Connection;
using Codice.Client.Common.FsNodeReaders;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.Cm.Commands
{
    internal class LinkTaskCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_LINKTASK");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_LINKTASK");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_LINKTASK");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string strError;
            if(!CheckCommandOptions.Check(cla, new string[] { 
                "--remove",
                "--tasklist",
                "--changesetlist"
                }, out strError))
            {
                notifier.NotifyError(strError);
                return 1;
            }

            bool hasRemove = cla["--remove"] != null;
            bool hasTaskList = cla["--tasklist"] != null;
            bool hasChangesetList = cla["--changesetlist"] != null;

            string objectSpec = string.Empty;
            string taskSpec = string.Empty;
            List<string> tasksSpecs = new List<string>();

            // The object spec and the first task spec are both required; a missing one prints the
            // usage text and returns 1.
            objectSpec = cla.ReadArgument();

            if (objectSpec == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            taskSpec = cla.ReadArgument();

            if (taskSpec == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // Extra positional arguments are read as more task specs only in link or unlink mode;
            // the list modes leave them unread.
            if (!hasChangesetList && !hasTaskList)
            {
                string spec;

                while ((spec = cla.ReadArgument()) != null)
                {
                    tasksSpecs.Add(spec);
                }
            }
            string currentPath = Platform.GetPath(CurrentDirectory.Get());
            IWorkspaceTreeHandler wktH = CmConnection.Get().GetWorkspaceTreeHandler();
            // Resolving the repository from the workspace at the current directory makes the
            // command fail with ISNOT_WK outside a workspace, before any link is read or changed.
            RepositoryInfo repInfoFromWK = wktH.GetRepositoryFromPath(
                GetWorkspaceFromPath(currentPath, true), currentPath);
            if (repInfoFromWK == null) 
            {
                throw new CmException("ISNOT_WK", currentPath);
            }
            LinkTaskCmdImpl linkTaskCmdImpl = new LinkTaskCmdImpl(notifier);
            RepositoryInfo repInfo = GetCurrentRepository();
            WorkspaceInfo wkInfo = GetCurrentWorkspace(false);
            // --tasklist is checked first, so it wins when both list flags are given, and --remove
            // is ignored in either list mode.
            if (hasTaskList)
            {
                IList tasksList = linkTaskCmdImpl.GetTaskList(wkInfo, repInfo, objectSpec, taskSpec, UnityOrgResolver);
                foreach (string taskItem in tasksList)
                {
                    notifier.NotifyMessage(taskItem);
                }
            }
            else if (hasChangesetList)
            {
                // The changeset list uses the repository found from the workspace path rather than
                // GetCurrentRepository, and each changeset is printed as a spec built with that
                // repository.
                IList changesetList = linkTaskCmdImpl.GetChangesetList(wkInfo, repInfoFromWK, objectSpec, taskSpec);
                RepositorySpec repSpec = repInfoFromWK.GetRepSpec();
                foreach (ChangesetInfo cset in changesetList)
                {
                    notifier.NotifyMessage(SpecGenerator.GetSpecFromRepObjectInfo(repSpec, cset, wkInfo, UnityOrgResolver));
                }
            }
            else
            {
                // The first task spec is passed separately from the collected extra task specs, so
                // tasksSpecs may be empty.
                if (!hasRemove)
                {
                    linkTaskCmdImpl.LinkTask(Config.GlobalConfig.Instance, wkInfo, repInfo, objectSpec, tasksSpecs, taskSpec, true, UnityOrgResolver);
                }
                else
                {
                    linkTaskCmdImpl.UnlinkTask(wkInfo, repInfo, objectSpec, tasksSpecs, taskSpec, true, UnityOrgResolver);
                }
            }
            return 0;
        }
    }
}
