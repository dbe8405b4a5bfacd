/*
 * Loads or unloads chosen paths of a partial workspace. ConfiguredPath pairs a slash-separated
 * workspace path with the wanted checked state. PartialConfigure first merges the local and head
 * configuration trees. Under the workspace tree reader lock, it toggles each requested node
 * through WorkspaceConfigurator and then updates the stored fully-checked directories. Finally it
 * trims the tree to the requested paths and runs ConfigurationUpdate, which downloads and applies
 * the result. With bShouldSkipExceptions set, a failing path is logged and skipped instead of
 * aborting the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.Client.Common;
using Codice.Client.Common.GameUI;
using Codice.Client.Commands;
using Codice.Client.GameUI.Explorer;
using Codice.Client.GameUI.Trees;
using Codice.Client.GameUI.Update;
using Codice.CM.Common;
using Codice.CM.Common.Partial;
using Codice.CM.WorkspaceServer.DataStore.Configuration;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public class ConfiguredPath
    {
        public string Path { get { return mPath; } }
        internal bool IsChecked { get { return mbIsChecked; } }

        public ConfiguredPath(string path, bool isChecked)
        {
            mPath = path;
            mbIsChecked = isChecked;
        }

        string mPath;
        bool mbIsChecked;
    }

    public class PartialConfigureCmdImpl : CmdImpl
    {
        public UpdateProgress Progress { get { return mProgress; } }

        public PartialConfigureCmdImpl(ICmdNotifier notifier) : this(notifier, new UpdateProgress())
        {
        }

        public PartialConfigureCmdImpl(ICmdNotifier notifier, UpdateProgress progress) : base(notifier)
        {
            mProgress = progress;
        }

        public void PartialConfigure(
            WorkspaceInfo wkInfo,
            bool bIgnoreCase,
            List<ConfiguredPath> paths,
            bool bShouldSkipExceptions)
        {
            ConfigurationTreeNode rootTree = GetConfigurationTree(wkInfo);

            bool bIsFullUpdate = FullUpdateFlagStorage.IsEnabled(wkInfo);
            // In full-update mode the stored fully-checked directories are not read; an empty list
            // is passed instead.
            List<FullyCheckedDirectory> fullyCheckedDirs = bIsFullUpdate ?
                new List<FullyCheckedDirectory>(0) :
                FullyCheckedDirectoriesStorage.Load(wkInfo);

            ApplyUserConfiguration(
                wkInfo, rootTree, bIsFullUpdate, fullyCheckedDirs,
                bIgnoreCase, paths, bShouldSkipExceptions);

            // This runs after the reader lock is released, using the toggled tree built under it.
            UpdateFullyCheckedAfterConfiguration.Update(wkInfo, rootTree, null);

            // filter the "big" configuration tree so it's only the needed items for the partial update to start
            rootTree = GetFilteredConfigurationTree.ForPaths(
                rootTree,
                paths.Select(p => p.Path),
                bIgnoreCase);

            // The downloader and the updater share mProgress, so both report into the Progress
            // property.
            IUpdateDownloader updateDownloader = BuildUpdateDownloader.ForWorkspace(
                wkInfo, CmConnection.Get().GetWorkspaceTreeHandler(), mProgress);

            ConfigurationUpdate updater = new ConfigurationUpdate(wkInfo, updateDownloader, mProgress);
            updater.Run(rootTree);
        }

        /// <summary>
        /// Sets the full-update flag and stores an empty fully-checked list, so later
        /// PartialConfigure calls skip loading that list.
        /// </summary>
        public static void RestoreFullDirectories(WorkspaceInfo wkInfo)
        {
            FullUpdateFlagStorage.Enable(wkInfo);
            FullyCheckedDirectoriesStorage.Save(wkInfo, new List<FullyCheckedDirectory>(0));
        }

        void ApplyUserConfiguration(
            WorkspaceInfo wkInfo,
            ConfigurationTreeNode rootTree,
            bool bIsFullUpdate,
            List<FullyCheckedDirectory> fullyCheckedDirs,
            bool bIgnoreCase,
            List<ConfiguredPath> paths,
            bool bShouldSkipExceptions)
        {
            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            // The reader lock covers reading the internal changes tree and every toggle; the
            // finally block releases it even when a path throws.
            wkTreeHandler.AcquireReaderLock(wkInfo);

            try
            {
                WorkspaceConfigurator workspaceConfigurator = new WorkspaceConfigurator(
                    rootTree,
                    wkTreeHandler.UnsafeGetInternalChangesTree(wkInfo));

                // Default loaded content is checked once, before any user path is toggled.
                workspaceConfigurator.CheckDefaultLoadedContent(bIsFullUpdate, fullyCheckedDirs);

                foreach (ConfiguredPath path in paths)
                {
                    try
                    {
                        ConfigurePath(rootTree, workspaceConfigurator, bIgnoreCase, path, bShouldSkipExceptions);
                    }
                    catch (Exception e)
                    {
                        // Without skipping, the first failure rethrows with its original stack and
                        // the remaining paths are not processed. With skipping, the exception is
                        // logged and the loop moves on.
                        if (!bShouldSkipExceptions)
                            throw;

                        LogSkippedException(e, path.Path);
                    }
                }
            }
            finally
            {
                wkTreeHandler.ReleaseReaderLock(wkInfo);
            }
        }

        void ConfigurePath(
            ConfigurationTreeNode rootTree,
            WorkspaceConfigurator workspaceConfigurator,
            bool bIgnoreCase,
            ConfiguredPath configuredPath,
            bool bShouldSkipExceptions)
        {
            ConfigurationTreeNode node = GetNodeFromFullPath(rootTree, bIgnoreCase, configuredPath.Path);

            if (node == null)
            {
                if (bShouldSkipExceptions)
                {
                    mLog.InfoFormat("The path {0} was not found.", configuredPath.Path);
                    return;
                }
                throw new CmClientException("ERROR_PARTIAL_CONFIGURE_PATH_NOT_FOUND", configuredPath.Path);
            }

            // Toggling happens only when the requested checked state differs from the node's. If
            // they already match and the request is the opposite of IsLoaded (e.g. wanted checked,
            // node checked but not loaded), nothing is done. If the request equals IsLoaded (e.g.
            // wanted checked, node checked and loaded), the request is reported as not applicable.
            if (node.IsChecked == configuredPath.IsChecked)
            {
                if (configuredPath.IsChecked != node.IsLoaded)
                    return;

                if (bShouldSkipExceptions)
                {
                    mLog.InfoFormat("The requested operation cannot be applied for the path {0} (already loaded/unloaded).", configuredPath.Path);
                    return;
                }
                throw new CmClientException("ERROR_PARTIAL_CONFIGURE_CHANGE_CANNOT_APPLY", configuredPath.Path);
            }

            workspaceConfigurator.Toggle(node);
        }

        private void LogSkippedException(Exception e, string path)
        {
            mLog.InfoFormat("Unable to configure path '{0}': {1}", path, e.Message);
            mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);
        }

        ConfigurationTreeNode GetConfigurationTree(WorkspaceInfo wkInfo)
        {
            ConfigurationTreeNode localTree = LocalTreeLoader.GetLocalConfigurationTree(wkInfo);
            ConfigurationTreeNode configTree = TreeLoader.GetHeadConfigurationTree(wkInfo);
            // With no head tree, only the local tree is used, without merging.
            if (configTree == null)
                return localTree;

            return ConfigurationTreesMerger.CombineTrees(localTree, configTree);
        }

        ConfigurationTreeNode GetNodeFromFullPath(
            ConfigurationTreeNode rootTree, bool bIgnoreCase, string nodeFullPath)
        {
            if (nodeFullPath == null)
                return null;

            // A lone "/" selects the root itself.
            if (nodeFullPath == "/")
                return rootTree;

            // A path such as "/src/lib" splits into "", "src" and "lib"; the empty first entry
            // stands for the root, so the walk starts at index 1.
            string[] nodeNames = nodeFullPath.Split('/');
            ConfigurationTreeNode node = rootTree;

            // A root without children cannot match any path below "/".
            if (nodeNames.Length == 0 || node.Children == null)
                return null;

            for (int i = 1; i < nodeNames.Length; ++i)
            {
                // Each segment is looked up only among the children of the previous match; a
                // missing segment makes the whole lookup null.
                node = FindNode(node.Children, bIgnoreCase, nodeNames[i]);

                if (node == null)
                    return null;
            }

            return node;
        }

        ConfigurationTreeNode FindNode(
            List<ConfigurationTreeNode> nodes, bool bIgnoreCase, string name)
        {
            foreach (ConfigurationTreeNode node in nodes)
            {
                // string.Compare with the ignore-case flag is culture-sensitive, and the first
                // child with an equal name wins.
                if (string.Compare(node.Name, name, bIgnoreCase) == 0)
                    return node;
            }

            return null;
        }

        UpdateProgress mProgress;

        /// <summary>
        /// One static logger is shared by every instance.
        /// </summary>
        static ILog mLog = LogManager.GetLogger("Configure");
    }
}
