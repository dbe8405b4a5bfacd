/*
 * Downloads a server's global configuration repository into a local workspace, at most once per
 * server and project for each instance. Calls for a server are serialized by locking the object
 * that ServerLock returns for it. Each call resolves the cloud project name, skips work already
 * done, checks that the repository exists, and then creates or updates the workspace.
 * ConcurrentRequestControl keeps a back-off deadline per server: after a failed check or download,
 * or a missing repository, further calls return without contacting the server until that deadline
 * passes. Successful downloads are remembered in a nested map from server to project, and failures
 * during the existence check and the download are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class ServerConfigDownloader
    {
        /// <summary>
        /// Tracks, for each server name, a TickCount deadline before which requests are refused. A
        /// server with no entry is always allowed.
        /// </summary>
        public class ConcurrentRequestControl
        {
            public bool IsRequestAllowed(string server)
            {
                lock (mInvalidRequests)
                {
                    if (!mInvalidRequests.ContainsKey(server))
                        return true;

                    // For example, a Failed call at TickCount 10,000 with the default one minute
                    // stores 70,000, so requests are refused until TickCount exceeds 70,000.
                    // Expired entries stay in the map until Success removes them.
                    return Environment.TickCount > mInvalidRequests[server];
                }
            }

            public void Success(string server)
            {
                lock (mInvalidRequests)
                {
                    if (!mInvalidRequests.ContainsKey(server))
                        return;

                    mInvalidRequests.Remove(server);
                }
            }

            /// <summary>
            /// Overwrites any earlier deadline, so the most recent outcome decides how long the
            /// server waits.
            /// </summary>
            public void Failed(string server)
            {
                lock (mInvalidRequests)
                {
                    mInvalidRequests[server] = Environment.TickCount + mFailedInvalidateTime;
                }
            }

            public void NotExisting(string server)
            {
                lock (mInvalidRequests)
                {
                    mInvalidRequests[server] = Environment.TickCount + mNotExistingInvalidateTime;
                }
            }

            /// <summary>
            /// Values are in milliseconds. They only affect deadlines recorded by later Failed or
            /// NotExisting calls, and deadlines already stored are kept.
            /// </summary>
            public void SetInvalidateTime(int failedInvalidateTime, int notExistingInvalidateTime)
            {
                lock (mInvalidRequests)
                {
                    mFailedInvalidateTime = failedInvalidateTime;
                    mNotExistingInvalidateTime = notExistingInvalidateTime;
                }
            }

            /// <summary>
            /// By default a server waits one minute after a failed request and five minutes after
            /// its repository was found missing.
            /// </summary>
            int mFailedInvalidateTime = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
            int mNotExistingInvalidateTime = (int)TimeSpan.FromMinutes(5).TotalMilliseconds;

            Dictionary<string, int> mInvalidRequests = new Dictionary<string, int>();
        }

        internal void DownloadPlasticGlobalConfigIfNeeded(
            CM.Common.RepositorySpec repSpec,
            string serverConfigWkPath)
        {
            // The lock on this server's object is held across the whole check and download, so
            // callers that lock the same object wait instead of creating or updating the workspace
            // at the same time.
            lock (mServerLock.Get(repSpec.Server))
            {
                // GetProjectName only catches security exceptions, so any other error it hits
                // propagates out of this method.
                string projectName = GetProjectName(repSpec);

                if (IsAlreadyDownloaded(repSpec.Server, projectName))
                    return;

                // This check can return false without contacting the server while that server's
                // back-off is active.
                if (!IsGlobalConfigRepositoryAvailable(
                    repSpec.Server,
                    BuildGlobalConfigRepositoryName(projectName)))
                {
                    return;
                }

                TryDownload(repSpec.Server, serverConfigWkPath, projectName);
            }
        }

        internal bool IsGlobalConfigAvailable(CM.Common.RepositorySpec repSpec)
        {
            lock (mServerLock.Get(repSpec.Server))
            {
                string projectName = GetProjectName(repSpec);

                return IsGlobalConfigRepositoryAvailable(
                    repSpec.Server,
                    BuildGlobalConfigRepositoryName(projectName));
            }
        }

        bool IsGlobalConfigRepositoryAvailable(string server, string repoName)
        {
            // While the server is backed off, the result is false without any request, which looks
            // the same to callers as a missing repository.
            if (!mRequestControl.IsRequestAllowed(server))
                return false;

            if (!TryCheckPlasticGlobalConfigReposExists(
                    server, repoName, out bool bExists))
            {
                // A failed check blocks the server for the failed interval, one minute by default.
                // A missing repository blocks it for the longer not-existing interval.
                mRequestControl.Failed(server);
                return false;
            }

            if (!bExists)
            {
                mRequestControl.NotExisting(server);
                return false;
            }

            return true;
        }

        void TryDownload(string server, string serverConfigWkPath, string projectName)
        {
            try
            {
                string repoName = BuildGlobalConfigRepositoryName(projectName);

                // The workspace is created only when its directory is absent. Later calls reuse
                // the directory and just update it.
                if (!Directory.Exists(serverConfigWkPath))
                {
                    CreateServerConfigWorkspace(
                        serverConfigWkPath, server, repoName);
                }

                FastUpdateServerConfigWorkspace(
                    serverConfigWkPath, server, repoName);

                // The download is recorded and the back-off cleared only after both creation and
                // update succeed. Any exception instead sets the failed back-off and is logged,
                // not rethrown, so a later call after the deadline retries the download.
                SetDownloaded(server, projectName);
                mRequestControl.Success(server);
            }
            catch (Exception ex)
            {
                mRequestControl.Failed(server);
                LogException(ex,
                    "Unable to download the Unity VCS global configuration from server '{0}'", server);
            }
        }

        bool IsAlreadyDownloaded(string server, string projectName)
        {
            lock (mDownloadedServerConfigs)
            {
                // With no project name, any recorded download for the server counts. Because
                // SetDownloaded adds the server key for every download, a project download also
                // satisfies this case.
                if (string.IsNullOrEmpty(projectName))
                    return mDownloadedServerConfigs.ContainsKey(server);

                return mDownloadedServerConfigs.ContainsKey(server)
                    && mDownloadedServerConfigs[server].ContainsKey(projectName);
            }
        }

        void SetDownloaded(string server, string projectName)
        {
            lock (mDownloadedServerConfigs)
            {
                // The inner dictionary serves as a set of project names, and its value is always
                // true.
                if (!mDownloadedServerConfigs.ContainsKey(server))
                    mDownloadedServerConfigs.Add(
                        server,
                        new Dictionary<string, bool>());

                if (string.IsNullOrEmpty(projectName))
                    return;

                if (!mDownloadedServerConfigs[server].ContainsKey(projectName))
                    mDownloadedServerConfigs[server].Add(projectName, true);
            }
        }

        static string BuildGlobalConfigRepositoryName(string projectName)
        {
            // For example, a project named 'games' gives 'games/plastic-global-config', while a
            // null or empty project name gives the plain repository name.
            return string.IsNullOrEmpty(projectName) ?
                GLOBAL_CONFIG_REPO_NAME :
                $"{projectName}/{GLOBAL_CONFIG_REPO_NAME}";
        }

        static string GetProjectName(CM.Common.RepositorySpec repSpec)
        {
            // Returns null when the repository name has no project part, when reading the project
            // fails with a security exception, or when the named repository is not of Project
            // type.
            string projectName = CM.Common.CloudProjectRepository.GetProjectName(repSpec.Name);

            if (string.IsNullOrEmpty(projectName))
                return null;

            CM.Common.RepositoryInfo repInfo;

            try
            {
                repInfo = Codice.Client.Common.CmConnection.Get()
                    .GetRepositoryHandler(repSpec.Server)
                    .GetRepositoryInfo(projectName);
            }
            catch (CM.Common.CmSecurityException ex)
            {
                LogException(ex,
                    "Unable to get project '{0}' on server '{1}'", projectName, repSpec.Server);
                return null;
            }

            return repInfo.Type == CM.Common.RepositoryType.Project ?
                repInfo.Name : null;
        }

        static void CreateServerConfigWorkspace(
            string serverConfigWkPath, string server, string repoName)
        {
            // The selector targets repoName@server, and the workspace name comes from the last
            // segment of the path.
            string selector = SelectorBuilder.GetSampleSelector(
                string.Format("{0}@{1}", repoName, server),
                CmConnection.Get().UnityOrgResolver);

            new MkWkCmdImpl(null).MkWorkspace(
                serverConfigWkPath,
                NormalizeWkName(serverConfigWkPath),
                selector);

            Codice.Client.Common.CmConnection.Get().GetWorkspaceHandler()
                .DeleteWorkspace(
                    Codice.Client.Common.CmConnection.Get().GetWorkspaceHandler()
                        .GetWorkspaceFromPath(serverConfigWkPath), true);
        }

        static string NormalizeWkName(string serverConfigWkPath)
        {
            // Takes the last path segment and replaces each character listed in
            // InvalidChars.ForObjectsNames with '-'.
            string name = Path.GetFileName(serverConfigWkPath);
            foreach (char ch in CM.Common.InvalidChars.ForObjectsNames)
            {
                name = name.Replace(ch, '-');
            }
            return name;
        }

        static void FastUpdateServerConfigWorkspace(
            string serverConfigWkPath,
            string server,
            string repoName)
        {
            CM.Common.WorkspaceInfo wkInfo =
                Codice.Client.Common.CmConnection.Get().GetWorkspaceHandler()
                .GetWorkspaceFromPath(serverConfigWkPath);

            // If the workspace's changeset has been deleted, the workspace is rebuilt: the
            // directory is removed and a new workspace is created before the update runs.
            if (IsWorkspaceChangesetDeleted.Check(wkInfo))
            {
                Directory.Delete(serverConfigWkPath, true);
                CreateServerConfigWorkspace(serverConfigWkPath, server, repoName);
            }

            UpdateLauncher launcher = new UpdateLauncher(
                wkInfo,
                Codice.Client.Commands.UpdateFlags.UpdateCloaked |
                Codice.Client.Commands.UpdateFlags.Fast,
                null);

            // Updates the Plastic Project configuration workspace,
            // including cloaked files.
            launcher.Launch(serverConfigWkPath,
                null, null, null, null);
        }

        static bool TryCheckPlasticGlobalConfigReposExists(
            string server, string repoName, out bool bExists)
        {
            // bExists is false whenever the method returns false. A true return only means the
            // check completed, and bExists then holds the server's answer.
            bExists = false;

            try
            {
                bExists = Codice.Client.Common.CmConnection.Get().GetRepositoryHandler(
                    server).CheckRepositoryExists(repoName);
                return true;
            }
            catch (Exception ex)
            {
                LogException(ex,
                    "Unable to check if global config exists on server '{0}'", server);
                return false;
            }
        }

        /// <summary>
        /// The formatted message and the exception text go to the debug level, and the stack trace
        /// goes to the error level.
        /// </summary>
        static void LogException(Exception ex, string message, params object[] args)
        {
            mLog.DebugFormat("{0}: {1}",
                string.Format(message, args), ex.Message);
            mLog.ErrorFormat("StackTrace:{0}{1}",
                Environment.NewLine, ex.StackTrace);
        }

        const string GLOBAL_CONFIG_REPO_NAME = "plastic-global-config";

        /// <summary>
        /// One instance serves every server this downloader handles, holding their back-off
        /// deadlines.
        /// </summary>
        readonly ConcurrentRequestControl mRequestControl = new ConcurrentRequestControl();
        /// <summary>
        /// Maps each server to the set of project names already downloaded for it. It is guarded by
        /// its own lock, separate from the per-server locks.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, bool>> mDownloadedServerConfigs =
            new Dictionary<string, Dictionary<string, bool>>();

        readonly Codice.Client.Common.ServerLock mServerLock = new Codice.Client.Common.ServerLock();

        private static readonly Codice.LogWrapper.ILog mLog = 
            Codice.LogWrapper.LogManager.GetLogger("IssueTrackerConfiguration");
    }
}
