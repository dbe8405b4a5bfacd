/*
 * Base for matching local paths against pattern rules from one named config file. Subclasses
 * choose the filter through GetPatternsForPath. The helpers build that filter by merging a
 * workspace-local file, an install-location file and a global config file obtained through
 * IGlobalConfig. The global file is skipped for the global config workspace itself. Match converts
 * a local path into its server form relative to the workspace root before passing it to
 * PathMatcher.
 */
using System;
using Codice.Client.BaseCommands.Config;
using Codice.Utils;
using Codice.Client.Common;
using Codice.CM.Common.Matcher;
using Codice.LogWrapper;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public abstract class WorkspacePathMatcher
    {
        public bool Match(string fullPath, string wkPath)
        {
            // Empty paths, missing filters and empty filters never match.
            if (string.IsNullOrEmpty(fullPath))
                return false;

            Filter filter = GetPatternsForPath(fullPath);
            if (filter == null || filter.IsEmpty)
                return false;

            // A null workspace root is replaced with an empty string before conversion.
            return PathMatcher.Match(
                filter, GetServerPath(fullPath, wkPath ?? string.Empty));
        }

        public bool AreRulesDefinedForPath(string fullPath)
        {
            Filter filter = GetPatternsForPath(fullPath);
            return filter != null && !filter.IsEmpty;
        }

        protected abstract Filter GetPatternsForPath(string fullPath);

        protected WorkspacePathMatcher(
            IGlobalConfig globalConfig, string fileName,
            bool bAllowDownloadGlobalConfigFromServer)
        {
            mGlobalConfig = globalConfig;
            mFileName = fileName;
            mbAllowDownloadGlobalConfigFromServer = bAllowDownloadGlobalConfigFromServer;
        }

        protected Filter GetWorkspaceFilter(
            WorkspaceInfo wkInfo)
        {
            // The sources are merged in this order: workspace file, install file, global file.
            // Missing or empty ones are dropped.
            return MergeFilters(
                GetLocalWorkspaceFilter(wkInfo.ClientPath),
                GetMainFilter(),
                GetGlobalFilter(wkInfo));
        }

        protected Filter GetWorkspaceFilterFromRepSpec(
            RepositorySpec repSpec,
            string wkFilterFilePath)
        {
            return MergeFilters(
                GetFilterFormFile(wkFilterFilePath),
                GetMainFilter(),
                GetGlobalFilterFromRepSpec(repSpec));
        }

        /// <summary>
        /// Virtual, so a subclass can replace where the install-level rules come from.
        /// </summary>
        protected virtual Filter GetMainFilter()
        {
            Filter result = GetNewFilter();

            FilterReader.LoadMatchPatterns(
                result,
                WorkspaceFilter.GetInstallConfigurationFile(mFileName));
            return result;
        }

        protected virtual string GetWorkspaceConfigurationFile(string wkPath)
        {
            return WorkspaceFilter.GetWorkspaceConfigurationFile(wkPath, mFileName);
        }

        /// <summary>
        /// A path inside the workspace becomes a workspace-relative server path. Any other path is
        /// kept, with backslashes swapped on Windows, so C:\other\a.txt becomes C:/other/a.txt.
        /// </summary>
        protected static string GetServerPath(string fullPath, string wkPath)
        {
            if (WorkspacePath.InCmPath(fullPath, wkPath))
                return WorkspacePath.CmPathFromWorkspacePath(fullPath, wkPath);

            return PlatformIdentifier.IsWindows() ?
                fullPath.Replace('\\', '/') :
                fullPath;
        }

        protected virtual Filter GetNewFilter()
        {
            return WorkspaceFilter.GetNewFilter();
        }

        Filter GetLocalWorkspaceFilter(string wkPath)
        {
           return GetFilterFormFile(GetWorkspaceConfigurationFile(wkPath));
        }

        /// <summary>
        /// A missing path gives null, which MergeFilters then skips.
        /// </summary>
        Filter GetFilterFormFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return null;

            Filter result = GetNewFilter();

            FilterReader.LoadMatchPatterns(result, filePath);

            return result;
        }

        Filter GetGlobalFilter(WorkspaceInfo wkInfo)
        {
            if (wkInfo == null ||
                string.IsNullOrEmpty(wkInfo.ClientPath))
                return null;

            // The workspace that holds the global configuration itself does not receive global
            // rules.
            if (IsConfigWorkspace(wkInfo.ClientPath))
                return null;

            // The flag passed here decides whether the lookup may fetch the file from the server.
            string filePath = mGlobalConfig.GetGlobalConfigFileNameForWorkspace(
                wkInfo, "workspacetree",
                mFileName, mbAllowDownloadGlobalConfigFromServer);

            // Null means no global file is available, so this source is left out.
            if (filePath == null)
                return null;

            Filter result = GetNewFilter();

            FilterReader.LoadMatchPatterns(result, filePath);
            return result;
        }

        Filter GetGlobalFilterFromRepSpec(RepositorySpec repSpec)
        {
            string filePath = mGlobalConfig.GetGlobalConfigFileNameForRepository(
                repSpec, "workspacetree", mFileName, mbAllowDownloadGlobalConfigFromServer);

            if (filePath == null)
                return null;

            Filter result = GetNewFilter();

            FilterReader.LoadMatchPatterns(result, filePath);

            return result;
        }

        bool IsConfigWorkspace(string wkPath)
        {
            string configWkBasePath = GlobalConfigPath.GetGlobalConfigWorkspaceBasePath();

            mLog.DebugFormat("Checking IsConfigWorkspace - wkPath: '{0}' globalConfigWkBasePath: '{1}'",
                wkPath, configWkBasePath);

            // The prefix test ignores case on Windows and respects it elsewhere.
            StringComparison comparison = PlatformIdentifier.IsWindows() ?
                StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture;

            return wkPath.StartsWith(
                configWkBasePath, comparison);
        }

        /// <summary>
        /// Always returns a new filter, never null, even when every source is missing, so callers
        /// rely on IsEmpty.
        /// </summary>
        Filter MergeFilters(params Filter[] filters)
        {
            Filter result = GetNewFilter();

            foreach (Filter filter in filters)
            {
                if (filter == null || filter.IsEmpty)
                    continue;

                result.AddFilter(filter);
            }
            return result;
        }

        readonly bool mbAllowDownloadGlobalConfigFromServer;
        readonly string mFileName;

        readonly IGlobalConfig mGlobalConfig;

        static readonly ILog mLog = LogManager.GetLogger("WorkspacePathMatcher");
    }
}
