/*
 * Mirrors the fully-checked-directories list of a BELBENEX workspace between cloud metadata and
 * the file VcsWorkspaceFiles locates in that workspace. Each write or read returns a FileStamp, so
 * UpdateBelbenexConnection can later tell whether the file was edited. A Standard workspace type
 * has no such file: writing deletes any existing one, and reading yields (null, null).
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Partial;
using Codice.CM.Common.Workspaces;
using Codice.CM.WorkspaceServer.DataStore.Configuration;
using Codice.Client.Common;

namespace VcsTray.CloudDrive.Monitoring
{
    internal static class UpdateBelbenexConnectionFullyCheckedDirectories
    {
        /// <summary>
        /// Returns null for Standard, so the snapshot stores no stamp and IsLocallyChanged keeps
        /// ignoring the file.
        /// </summary>
        internal static FileStamp WriteFullyCheckedDirectories(
            string belbenexWorkspacePath,
            BelbenexConnectionWorkspaceType workspaceType,
            List<FullyCheckedDirectory> fullyCheckedDirectories)
        {
            string fullyCheckedDirectoriesFilePath = VcsWorkspaceFiles.
                GetFullyCheckedDirectoriesFilePath(belbenexWorkspacePath);

            if (workspaceType == BelbenexConnectionWorkspaceType.Standard)
            {
                if (File.Exists(fullyCheckedDirectoriesFilePath))
                    File.Delete(fullyCheckedDirectoriesFilePath);

                return null;
            }

            FullyCheckedDirectoriesStorage.SaveToFile(
                fullyCheckedDirectories, fullyCheckedDirectoriesFilePath);

            return new FileStamp(fullyCheckedDirectoriesFilePath);
        }

        internal static (List<FullyCheckedDirectory>, FileStamp)
            ReadFullyCheckedDirectories(
            string belbenexWorkspacePath,
            BelbenexConnectionWorkspaceType workspaceType)
        {
            if (workspaceType == BelbenexConnectionWorkspaceType.Standard)
                return (null, null);

            string fullyCheckedDirectoriesFilePath = VcsWorkspaceFiles.
                GetFullyCheckedDirectoriesFilePath(belbenexWorkspacePath);

            // The stamp is taken after loading, so it reflects the file as it was just read.
            return (FullyCheckedDirectoriesStorage.LoadFromFile(
                fullyCheckedDirectoriesFilePath),
                new FileStamp(fullyCheckedDirectoriesFilePath));
        }

        internal static bool IsLocallyChanged(
            FileStamp fullyCheckedDirectoriesFileStamp,
            string belbenexWorkspacePath)
        {
            // With no stored stamp the file is not tracked, so a file created later in such a
            // workspace is not reported as changed.
            if (fullyCheckedDirectoriesFileStamp == null)
                return false;

            return !fullyCheckedDirectoriesFileStamp.Equals(
                new FileStamp(VcsWorkspaceFiles.GetFullyCheckedDirectoriesFilePath(
                    belbenexWorkspacePath)));
        }
    }
}
