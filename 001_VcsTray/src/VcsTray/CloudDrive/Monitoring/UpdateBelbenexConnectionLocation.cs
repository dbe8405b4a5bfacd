/*
 * Handles the name-and-location part of a BELBENEX connection through the workspace file in its
 * hidden config folder. Server changes are detected by comparing name and cm path with the
 * snapshot, and they are written by replacing the registration for the workspace id. Local changes
 * are detected by comparing the stored FileStamp with the file on disk. They are read back as a
 * LocationInfo whose path is converted to a cm path relative to the drive workspace.
 */
using System.IO;

using Codice.CM.Common;
using Codice.CM.WorkspaceServer;
using Codice.Client.Common;

namespace VcsTray.CloudDrive.Monitoring
{
    /// <summary>
    /// Reads and writes the workspace file that holds the name and location of the BELBENEX workspace.
    /// </summary>
    internal static class UpdateBelbenexConnectionLocation
    {
        internal record LocationInfo(
            string Name,
            string Path,
            FileStamp WkFileStamp);

        internal static bool IsLocallyChanged(
            FileStamp workspaceFileStamp,
            string belbenexWorkpsacePath)
        {
            return !workspaceFileStamp.Equals(new FileStamp(VcsWorkspaceFiles.
                GetWorkspaceFilePath(belbenexWorkpsacePath)));
        }

        internal static bool IsUpdatedOnServer(
            string name,
            string path,
            BelbenexConnectionSnapshot localSnapshot)
        {
            // Names are compared exactly, and paths with PathHelper.IsSamePath using '/' as the
            // separator, since both are cm paths.
            return localSnapshot == null ||
                   localSnapshot.Name != name ||
                   !PathHelper.IsSamePath(path, localSnapshot.Path, '/');
        }

        internal static FileStamp WriteWorkspaceInfo(WorkspaceInfo belbenexWkInfo)
        {
            // Any registration under this id is dropped first, so a rename or move does not leave
            // the old path registered.
            VcsWorkspaces.UnregisterVcsWorkspaceById(belbenexWkInfo.Id);

            string workspaceFilePath = VcsWorkspaceFiles.GetWorkspaceFilePath(belbenexWkInfo.ClientPath);

            // Directory.CreateDirectory does nothing when the folder already exists, and the
            // Hidden attribute is set either way.
            InitWorkspaceConfigDir(Path.GetDirectoryName(workspaceFilePath));

            WorkspaceDataStore.WriteWorkspaceInfoToFile(belbenexWkInfo, workspaceFilePath);

            // Stamped right after the write, so the next IsLocallyChanged treats this file as
            // unchanged.
            FileStamp result = new FileStamp(workspaceFilePath);

            VcsWorkspaces.RegisterVcsWorkspace(belbenexWkInfo);

            return result;
        }

        static void InitWorkspaceConfigDir(string wkConfigDirPath)
        {
            DirectoryInfo wkConfigDir = Directory.CreateDirectory(wkConfigDirPath);
            wkConfigDir.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
        }

        internal static LocationInfo ReadWorkspaceInfo(
            string belbenexWorkpsacePath,
            string driveWkPath)
        {
            WorkspaceInfo belbenexWkInfo = VcsWorkspaces.ReadVcsWorkspace(belbenexWorkpsacePath);

            FileStamp workspaceFileStamp = new FileStamp(VcsWorkspaceFiles.GetWorkspaceFilePath(
                belbenexWorkpsacePath));

            // Inverse of the GetWorkspacePathFromCmPath call used when writing, so the path sent
            // to the server is in cm form again.
            string cmPath = WorkspacePath.ClientToCM(belbenexWorkpsacePath, driveWkPath);

            return new LocationInfo(belbenexWkInfo.Name, cmPath, workspaceFileStamp);
        }
    }
}
