/*
 * Loads cloaked.conf rule lists from the repository's global configuration, the client
 * configuration location and the workspace root, and from a changeset on the server. Every source
 * passes through LoadRules, which reads the pattern lines and strips the "$workspace" prefix from
 * each. The global, client and workspace lists are kept per instance after the first load, so
 * later calls return the same list object without reading the file again.
 * AreWorkspaceRulesLocallyChanged and DownloadRulesFromServer read fresh data on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Utils;
using Codice.CM.Common;
using Codice.CM.Common.Matcher;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.Client.BaseCommands.Config;
using Codice.Client.BaseCommands.Download;

namespace Codice.Client.BaseCommands.Filters
{
    public class CloakedRulesLoader : ICloakedRulesLoader
    {
        List<string> ICloakedRulesLoader.GetGlobalRules(RepositorySpec repSpec)
        {
            // The cached list is returned itself, so edits a caller makes to it show up in later
            // calls.
            if (mGlobalRules != null)
                return mGlobalRules;

            // A fresh empty list is returned and not cached, so availability is checked again on
            // the next call.
            if (!mGlobalConfig.IsGlobalConfigAvailable(repSpec))
                return new List<string>(0);

            // no need to download the cloaked rules if the repository
            // doesn't have global config file
            string globalRulesPath = mGlobalConfig.GetGlobalConfigFileNameForRepository(
                repSpec, WORKSPACE_TREE_COL_NAME, RULES_FILE_NAME,
                mbAllowDownloadGlobalConfigFromServer);

            mGlobalRules = LoadRules(globalRulesPath);
            return mGlobalRules;
        }

        List<string> ICloakedRulesLoader.GetClientRules()
        {
            if (mClientRules != null)
                return mClientRules;

            // The client rules file is located through ConfigFileLocation and does not depend on
            // the workspace.
            string wkRulesPath = ConfigFileLocation.GetConfigFilePath(RULES_FILE_NAME);

            mClientRules = LoadRules(wkRulesPath);
            return mClientRules;
        }

        List<string> ICloakedRulesLoader.GetWorkspaceRules()
        {
            if (mWkRules != null)
                return mWkRules;

            string wkRulesPath = GetWorkspaceRulesPath(mWkInfo.ClientPath);

            mWkRules = LoadRules(wkRulesPath);
            return mWkRules;
        }

        /// <summary>
        /// Returns false when the workspace has no rules file. A file on disk that has no workspace
        /// tree node is reported as changed. Otherwise ChangedFileChecker compares the node's local
        /// info with the file.
        /// </summary>
        bool ICloakedRulesLoader.AreWorkspaceRulesLocallyChanged()
        {
            string wkRulesPath = GetWorkspaceRulesPath(mWkInfo.ClientPath);

            if (!File.Exists(wkRulesPath))
                return false;

            WorkspaceTreeNode wkNode = CmConnection.Get()
                .GetWorkspaceTreeHandler().GetWorkspaceTree(mWkInfo, wkRulesPath);

            if (wkNode == null)
                return true;

            return ChangedFileChecker.IsChanged(wkNode.LocalInfo, wkRulesPath, mWkInfo.IsDynamic, true);
        }

        /// <summary>
        /// Looks up "/cloaked.conf" in the tree of changeset csetId and returns an empty list when
        /// it is absent. Otherwise the file is downloaded to a temp path and parsed, and the
        /// finally block deletes the temp file whether this succeeds or throws.
        /// </summary>
        public List<string> DownloadRulesFromServer(RepositoryInfo repInfo, long csetId)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            TreeNode tree = itemHandler.GetChangesetTree(
                repInfo.Id, csetId, "/" + RULES_FILE_NAME, TreeOptions.None);

            if (tree == null)
                return new List<string>();

            string tempFile = TempPath.GetTempFilePath();

            try
            {
                // No Statistics because the downloader is only used for the cloaked.conf file
                // which is always a non-compressed text file of small size
                FileDownloader downloader = new Download.FileDownloader(
                    ClientConfig.Get().GetDownloadPoolSize(), false, true, null);

                downloader.Download(
                    repInfo.Server, repInfo.Id, tree.RevInfo.Id,
                    tree.RevInfo.Size, tree.RevInfo.Hash,
                    tree.RevInfo.Type, tempFile, itemHandler);

                downloader.DownloadAll();

                // The file is parsed only after DownloadAll has returned.
                return LoadRules(tempFile);
            }
            finally
            {
                if (File.Exists(tempFile))
                    File.Delete(tempFile);
            }
        }

        static List<string> LoadRules(string rulesFilePath)
        {
            // The list from ReadPatternLines is rewritten in place, one rule at a time.
            List<string> rules = FilterReader.ReadPatternLines(rulesFilePath);

            for (int i = 0; i < rules.Count; i++)
                rules[i] = CleanOldWorkspaceVariable.FromRule(rules[i]);

            return rules;
        }

        static string GetWorkspaceRulesPath(string wkPath)
        {
            return Path.Combine(wkPath, RULES_FILE_NAME);
        }

        public CloakedRulesLoader(
            IGlobalConfig globalConfig,
            WorkspaceInfo wkInfo,
            bool bAllowDownloadGlobalConfigFromServer)
        {
            mGlobalConfig = globalConfig;
            mWkInfo = wkInfo;
            mbAllowDownloadGlobalConfigFromServer = bAllowDownloadGlobalConfigFromServer;
        }

        List<string> mGlobalRules;
        List<string> mWkRules;
        List<string> mClientRules;

        readonly WorkspaceInfo mWkInfo;
        readonly IGlobalConfig mGlobalConfig;
        readonly bool mbAllowDownloadGlobalConfigFromServer;

        const string RULES_FILE_NAME = "cloaked.conf";
        const string WORKSPACE_TREE_COL_NAME = "workspacetree";
    }
}
