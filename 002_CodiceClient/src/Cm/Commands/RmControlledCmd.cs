/*
 * Removes controlled items given as paths, grouping them by workspace so each workspace gets one
 * delete call. Execute validates options, builds output and error formats, turns flags into
 * DeleteModifiers and passes the paths to RemovePaths. RemovePaths indexes them with
 * IndexPathsByWorkspace and calls RmControlledCmdImpl.DeleteFromWorkspace per workspace. Every
 * result is reported through the notifier, and the exit code is 0 only when no item reported an
 * error.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

using IWorkspaceHandler = Codice.Client.Commands.IWorkspaceHandler;

namespace Codice.Client.Cm.Commands
{
    internal class RmControlledCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_REMOVE_CONTROLLED");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_REMOVE_CONTROLLED");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_REMOVE_CONTROLLED");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] options = { "--format", "--errorformat", "--nodisk", "--coparent" };
            string strError;
            if (!CheckCommandOptions.Check(cla, options, out strError))
            {
                notifier.NotifyError(strError);
                return 1;
            }

            // Items are formatted positionally: the info format gets the path as {0} and the code
            // 0 as {1}. The default error format "{1}" prints only the message, not the item.
            string itemInfoFormat = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.FormatRemoveItemInfo);
            string itemErrorFormat = "{1}";

            string outputFormat = FormatString.GetInfoFormatString(
                cla["--format"],
                itemInfoFormat,
                new object[] {
                    "message", "code"});

            string errorFormat = FormatString.GetInfoFormatString(
                cla["--errorformat"],
                itemErrorFormat,
                new object[] { "item", "message" });

            // DontThrowOnError is always set, so paths outside any workspace become reported
            // errors instead of exceptions. Disk deletion is on unless --nodisk is given, and
            // --coparent adds CheckOutParent.
            DeleteModifiers deleteOptions = DeleteModifiers.DontThrowOnError;

            if (cla["--nodisk"] == null)
                deleteOptions |= DeleteModifiers.DeleteOnDisk;

            if (cla["--coparent"] != null)
                deleteOptions |= DeleteModifiers.CheckOutParent;

            bool bItemDeleted = RemovePaths(notifier, cla.GetPathsFromArguments(),
               outputFormat, errorFormat, deleteOptions);

            // Checked after the paths were read. If no argument was read, usage is printed and 1
            // is returned, although RemovePaths has already run on the empty path list.
            if (cla.ArgumentReadCount() > 0)
                return bItemDeleted ? 0 : 1;

            notifier.NotifyError(GetUsage(cla));
            return 1;
        }

        /// <summary>
        /// Returns true only if every reported item has a null Error. Workspace deletion results
        /// are reported first, then the paths that belonged to no workspace. Any exception is
        /// reported as one error and yields false, including ISNOT_WK thrown when DontThrowOnError
        /// is absent.
        /// </summary>
        static bool RemovePaths(ICmdNotifier notifier,
            string[] paths,
            string outputFormat,
            string errorFormat,
            DeleteModifiers options)
        {
            try
            {
                bool bItemDeleted = true;

                List<ItemError> itemsDeleted = new List<ItemError>();
                List<ItemError> itemErrors;
                Dictionary<WorkspaceInfo, List<string>> indexedPaths =
                    IndexPathsByWorkspace(paths,
                        CmConnection.Get().GetWorkspaceHandler(),
                        ContainsOption(options, DeleteModifiers.DontThrowOnError),
                        out itemErrors);

                foreach (WorkspaceInfo wkInfo in indexedPaths.Keys)
                {
                    itemsDeleted.AddRange(
                        RmControlledCmdImpl.DeleteFromWorkspace(wkInfo, indexedPaths[wkInfo],
                        options, null));
                }

                itemsDeleted.AddRange(itemErrors);
                foreach (ItemError itemError in itemsDeleted)
                {
                    if (itemError.Error == null)
                    {
                        notifier.NotifyMessage(
                            string.Format(outputFormat, itemError.Path, 0));
                        continue;
                    }

                    bItemDeleted = false;
                    notifier.NotifyError(
                        string.Format(errorFormat, itemError.Path,
                            Localization.GetCorrectExceptionMessage(itemError.Error.Message)));
                }

                return bItemDeleted;
            }
            catch (Exception ex)
            {
                notifier.NotifyError(Localization.GetCorrectExceptionMessage(ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Maps each path, after Platform.GetSymLinkPath, to its workspace, keeping the order of
        /// paths within each workspace. The last workspace found is cached with its client path run
        /// through GetPathWithSlash as a prefix. A later path starting with that prefix under the
        /// platform's path comparison reuses the cached workspace without asking the handler. Paths
        /// in no workspace throw ISNOT_WK, or with dontThrowOnError are added to
        /// notInWorkspacePaths.
        /// </summary>
        static Dictionary<WorkspaceInfo, List<string>> IndexPathsByWorkspace(
            string[] paths,
            IWorkspaceHandler workspaceHandler,
            bool dontThrowOnError,
            out List<ItemError> notInWorkspacePaths)
        {
            Dictionary<WorkspaceInfo, List<string>> indexedPaths =
                new Dictionary<WorkspaceInfo, List<string>>();

            notInWorkspacePaths = new List<ItemError>();

            WorkspaceInfo wkInfo = null;
            string loadedWorkspace = string.Empty;

            StringComparison sc = PathHelper.GetPathComparison();
            foreach (string path in paths)
            {
                string fullPath = Platform.GetSymLinkPath(path);

                WorkspaceInfo workspaceFromPath = wkInfo != null && fullPath.StartsWith(loadedWorkspace, sc) ? wkInfo :
                    workspaceHandler.GetWorkspaceFromPath(fullPath);

                if (workspaceFromPath == null)
                {
                    CmException ex = new CmException("ISNOT_WK", fullPath);
                    if (!dontThrowOnError)
                        throw ex;

                    notInWorkspacePaths.Add(new ItemError(fullPath, ex));
                    continue;
                }

                List<string> items;
                if (!indexedPaths.TryGetValue(workspaceFromPath, out items))
                {
                    items = new List<string>();
                    indexedPaths.Add(workspaceFromPath, items);
                }

                items.Add(fullPath);

                // check same workspace
                if (workspaceFromPath == wkInfo)
                    continue;

                // A different workspace replaces the cache, so paths alternating between two
                // workspaces are looked up each time.
                wkInfo = workspaceFromPath;
                loadedWorkspace = PathHelper.GetPathWithSlash(wkInfo.ClientPath,
                    System.IO.Path.DirectorySeparatorChar);
            }

            return indexedPaths;
        }

        /// <summary>
        /// True only when every bit of option is set in options.
        /// </summary>
        static bool ContainsOption(DeleteModifiers options, DeleteModifiers option)
        {
            return ((options & option) == option);
        }
    }
}
