/*
 * Answers where the server-provided global configuration files live for a repository or a
 * workspace. Everything goes through one shared instance, created on first use, and an enabled
 * flag that makes every query return false or null while it is off. A lookup may first download
 * the server config into a local folder. It then probes four candidate paths under that folder and
 * returns the first that exists. The workspace variant resolves the workspace's repository spec
 * and hands over to the repository variant.
 */
using System;
using System.IO;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Config
{
    public class GlobalConfig : IGlobalConfig
    {
        /// <summary>
        /// Built lazily without locking. The setter lets another implementation be installed, and
        /// Reset drops the instance so the next get builds a fresh one.
        /// </summary>
        public static IGlobalConfig Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new GlobalConfig();

                return mInstance;
            }
            set
            {
                mInstance = value;
            }
        }

        public static void Reset()
        {
            mInstance = null;
        }

        void IGlobalConfig.EnableForTesting()
        {
            mbIsEnabled = true;
        }

        void IGlobalConfig.DisableForTesting()
        {
            mbIsEnabled = false;
        }

        /// <summary>
        /// Turns the feature off for the whole process; only EnableForTesting sets the flag again.
        /// </summary>
        void IGlobalConfig.DisableForApp()
        {
            mbIsEnabled = false;
        }

        /// <summary>
        /// A null spec or a disabled feature answers false without asking the downloader.
        /// </summary>
        bool IGlobalConfig.IsGlobalConfigAvailable(
            RepositorySpec repSpec)
        {
            if (repSpec == null)
            {
                mLog.Debug("IsGlobalConfigAvailable: invalid RepositorySpec value, it's null");
                return false;
            }

            if (!mbIsEnabled)
            {
                mLog.Debug("IsGlobalConfigAvailable: global config is disabled");
                return false;
            }

            return mServerConfigDownloader.IsGlobalConfigAvailable(repSpec);
        }

        void IGlobalConfig.DownloadGlobalConfigIfNeeded(
            RepositorySpec repSpec)
        {
            if (repSpec == null)
            {
                mLog.Debug("DownloadGlobalConfigIfNeeded: invalid RepositorySpec value, it's null");
                return;
            }

            if (!mbIsEnabled)
            {
                mLog.Debug("DownloadGlobalConfigIfNeeded: global config is disabled");
                return;
            }

            // The download goes into the server config workspace path derived from the spec's
            // server folder, the same root that GetServerConfigFileName later probes.
            mServerConfigDownloader.DownloadPlasticGlobalConfigIfNeeded(
                repSpec,
                GlobalConfigPath.GetServerConfigWorkspacePath(
                    GlobalConfigPath.GetServerFolder(repSpec)));
        }

        string IGlobalConfig.GetGlobalConfigFileNameForRepository(
            RepositorySpec repSpec,
            string folderName,
            string configFile,
            bool bAllowDownloadFromServer)
        {
            if (!mbIsEnabled)
            {
                mLog.Debug("GetGlobalConfigFileNameForRepository: global config is disabled");
                return null;
            }

            mLog.DebugFormat(
                "Getting the server config for repository spec '{0}', folder '{1}', config file '{2}'",
                repSpec.ToDisplayString(),
                folderName,
                configFile);

            string config = GetServerConfigFileName(
                repSpec,
                folderName,
                configFile,
                bAllowDownloadFromServer);

            mLog.DebugFormat(
                "Server config for repository spec '{0}', folder '{1}', config file '{2}': {3}",
                repSpec.ToDisplayString(),
                folderName,
                configFile,
                string.IsNullOrEmpty(config) ? "none" : config);

            return config;
        }

        string IGlobalConfig.GetGlobalConfigFileNameForWorkspace(
            WorkspaceInfo wkInfo,
            string folderName,
            string configFile,
            bool bAllowDownloadFromServer)
        {
            if (!mbIsEnabled)
            {
                mLog.Debug("GetGlobalConfigFileNameForWorkspace: global config is disabled");
                return null;
            }

            if (wkInfo == null)
            {
                mLog.Debug("GetGlobalConfigFileNameForWorkspace: workspace info is null");
                return null;
            }

            mLog.DebugFormat(
                "Getting the repository spec for workspacepath '{0}'",
                wkInfo.ClientPath);

            // A failed lookup, including any exception inside GetRepositorySpec, ends here with
            // null.
            RepositorySpec repSpec = GetRepositorySpec(wkInfo);

            if (repSpec == null)
            {
                mLog.DebugFormat(
                    "Unable to retrieve server config for workspacepath '{0}', folder '{1}', config file '{2}'",
                    wkInfo.ClientPath,
                    folderName,
                    configFile);

                return null;
            }

            // The cast is needed because the repository method is an explicit interface
            // implementation and cannot be called directly on this.
            return ((IGlobalConfig)this).GetGlobalConfigFileNameForRepository(
                repSpec,
                folderName,
                configFile,
                bAllowDownloadFromServer);
        }

        string GetServerConfigFileName(
            RepositorySpec repSpec,
            string folderName,
            string configFile,
            bool allowDownloadFromServer)
        {
            string serverFolder = GlobalConfigPath.GetServerFolder(repSpec);
            string repoFolder = GlobalConfigPath.GetRepositoryFolder(repSpec.Name);

            // The download is tried only when the caller allows it and the server reports a
            // config. Probing of local files happens in every case, so an earlier download still
            // counts.
            if (allowDownloadFromServer &&
                mServerConfigDownloader.IsGlobalConfigAvailable(repSpec))
            {
                mServerConfigDownloader.DownloadPlasticGlobalConfigIfNeeded(
                    repSpec,
                    GlobalConfigPath.GetServerConfigWorkspacePath(serverFolder));
            }

            // Probe order, first existing wins: repository folder plus folderName, repository
            // folder alone, "allrepos" plus folderName, "allrepos" alone. For folderName
            // "issuetrackers" and file "a.conf", this tries <root>/<repo>/issuetrackers/a.conf,
            // then <root>/<repo>/a.conf, then <root>/allrepos/issuetrackers/a.conf, then
            // <root>/allrepos/a.conf.
            string fullConfigPath = GetServerConfigFileName(
                serverFolder,
                repoFolder,
                folderName,
                configFile);

            if (File.Exists(fullConfigPath))
                return fullConfigPath;

            fullConfigPath = GetServerConfigFileName(
                serverFolder,
                repoFolder,
                string.Empty,
                configFile);

            if (File.Exists(fullConfigPath))
                return fullConfigPath;

            fullConfigPath = GetServerConfigFileName(
                serverFolder,
                "allrepos",
                folderName,
                configFile);

            if (File.Exists(fullConfigPath))
                return fullConfigPath;

            fullConfigPath = GetServerConfigFileName(
                serverFolder,
                "allrepos",
                string.Empty,
                configFile);

            return File.Exists(fullConfigPath) ? fullConfigPath : null;
        }

        static string GetServerConfigFileName(
            string serverFolder,
            string repoFolder,
            string folderName,
            string configFile)
        {
            // With an empty folderName, Path.Combine returns the repository folder unchanged,
            // which gives the second and fourth probes.
            string folder = Path.Combine(
                Path.Combine(
                    GlobalConfigPath.GetServerConfigWorkspacePath(serverFolder),
                    repoFolder),
                folderName);

            return Path.Combine(folder, configFile);
        }

        /// <summary>
        /// Any exception while reading the workspace tree node is logged at debug level and becomes
        /// null, so callers only ever see null for "unknown".
        /// </summary>
        static RepositorySpec GetRepositorySpec(WorkspaceInfo wkInfo)
        {
            try
            {
                Codice.Client.Commands.WkTree.WorkspaceTreeNode treeNode =
                    CmConnection.Get().GetWorkspaceTreeHandler().
                    WkGetWorkspaceTreeNode(wkInfo, wkInfo.ClientPath);

                if (treeNode == null)
                    return null;

                return treeNode.RepSpec;
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Unable to retrieve workspace root from '{0}' : {1}",
                    wkInfo.ClientPath, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Volatile so a change made by the enable or disable methods on one thread is seen by
        /// queries on another.
        /// </summary>
        volatile bool mbIsEnabled = true;
        readonly ServerConfigDownloader
            mServerConfigDownloader = new ServerConfigDownloader();

        static IGlobalConfig mInstance = null;
        static readonly ILog mLog = LogManager.GetLogger("GlobalConfig");

        GlobalConfig()
        {
        }
    }
}
