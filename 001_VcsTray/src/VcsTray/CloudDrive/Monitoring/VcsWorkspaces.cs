// The Belbenex connection code registers the workspaces it writes for the version control client
// with VcsWorkspaces. The client lists its workspaces in plastic.workspaces, found where
// VcsConfigFileLocation looks for its config files; each workspace keeps its plastic.workspace in
// its own config folder (VcsWorkspaceFiles). Reading and writing the list is left to 003's
// WorkspaceDataStore.
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.WorkspaceServer;
using Codice.LogWrapper;

namespace VcsTray.CloudDrive.Monitoring
{
    internal static class VcsWorkspaces
    {
        internal static WorkspaceInfo ReadVcsWorkspace(string wkPath)
        {
            return WorkspaceDataStore.ReadWorkspaceInfoFromFile(
                VcsWorkspaceFiles.GetWorkspaceFilePath(wkPath), wkPath);
        }

        /// <summary>
        /// Adds the workspace to the client's list; an entry with the same id or path is replaced.
        /// </summary>
        internal static void RegisterVcsWorkspace(WorkspaceInfo wkInfo)
        {
            Update(workspaces =>
            {
                workspaces.RemoveAll(wk => IsSame(wk, wkInfo.Id, wkInfo.ClientPath));
                workspaces.Add(wkInfo);
                return true;
            });
        }

        internal static void UnregisterVcsWorkspaceById(Guid wkId)
        {
            Update(workspaces => workspaces.RemoveAll(wk => wk.Id == wkId) > 0);
        }

        internal static void UnregisterVcsWorkspace(string wkPath)
        {
            Update(workspaces => workspaces.RemoveAll(wk => IsSame(wk, Guid.Empty, wkPath)) > 0);
        }

        /// <summary>
        /// Reads the list, lets change edit it and writes it back when change says it changed.
        /// The tray is the only writer in this process, so one lock keeps the read and the write
        /// together.
        /// </summary>
        static void Update(Func<List<WorkspaceInfo>, bool> change)
        {
            lock (mLock)
            {
                string filePath = VcsConfigFileLocation.Get(WORKSPACES_FILE);

                List<WorkspaceInfo> workspaces = File.Exists(filePath) ?
                    WorkspaceDataStore.Get().GetWorkspaces(
                        filePath, GetWkConfigPath, WorkspaceInfo.WorkspaceType.Standard) :
                    new List<WorkspaceInfo>();

                if (!change(workspaces))
                    return;

                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                WorkspaceDataStore.Get().SaveWorkspaces(
                    workspaces, filePath, WorkspaceInfo.WorkspaceType.Standard);

                mLog.DebugFormat("{0} now lists {1} workspaces", filePath, workspaces.Count);
            }
        }

        static string GetWkConfigPath(WorkspaceInfo wkInfo)
        {
            return Path.Combine(wkInfo.ClientPath, VcsWorkspaceFiles.GetWkConfigDir());
        }

        static bool IsSame(WorkspaceInfo wkInfo, Guid wkId, string wkPath)
        {
            if (wkId != Guid.Empty && wkInfo.Id == wkId)
                return true;

            return !string.IsNullOrEmpty(wkPath) &&
                string.Equals(
                    Path.GetFullPath(wkInfo.ClientPath).TrimEnd(Path.DirectorySeparatorChar),
                    Path.GetFullPath(wkPath).TrimEnd(Path.DirectorySeparatorChar),
                    PathComparison);
        }

        static StringComparison PathComparison
        {
            get
            {
                return OperatingSystem.IsLinux() ?
                    StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            }
        }

        static readonly object mLock = new object();
        static readonly ILog mLog = LogManager.GetLogger("VcsWorkspaces");

        const string WORKSPACES_FILE = "plastic.workspaces";
    }
}
