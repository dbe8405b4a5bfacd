/*
 * Declares access to a global configuration: it can be enabled or disabled for testing, disabled
 * for the app, checked for availability and downloaded for a repository, and it resolves config
 * file names for a repository or a workspace, with a flag that allows or forbids downloading them
 * from the server.
 */
using System;
using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Config
{
    public interface IGlobalConfig
    {
        void EnableForTesting();

        void DisableForTesting();

        void DisableForApp();

        bool IsGlobalConfigAvailable(RepositorySpec repSpec);

        void DownloadGlobalConfigIfNeeded(RepositorySpec repSpec);

        string GetGlobalConfigFileNameForRepository(
            RepositorySpec repSpec,
            string folderName,
            string configFile,
            bool bAllowDownloadFromServer);

        string GetGlobalConfigFileNameForWorkspace(
            WorkspaceInfo wkInfo,
            string folderName,
            string configFile,
            bool bAllowDownloadFromServer);
    }
}
