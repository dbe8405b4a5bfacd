/*
 * Prepares and clears the directory of a dynamic workspace. One method creates only the parent of
 * the workspace path; the other deletes the workspace directory when it exists and is empty.
 */
using System;
using System.IO;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public static class DynamicWorkspaceDirectory
    {
        /// <summary>
        /// The workspace directory itself is never created here. Nothing happens if it already
        /// exists, if it has no parent, or if the parent already exists.
        /// </summary>
        public static void CreateParentIfItDoesntExist(string wkPath)
        {
            if (Directory.Exists(wkPath))
                return;

            string parentPath = PathHelper.GetParentPath(wkPath);
            if (String.IsNullOrEmpty(parentPath))
                return;

            if (Directory.Exists(parentPath))
                return;

            Directory.CreateDirectory(parentPath);
        }

        /// <summary>
        /// A directory holding any file or subdirectory raises MKWORKSPACE_DYNAMIC_ALREADY_EXISTS;
        /// an empty one is deleted.
        /// </summary>
        public static void CleanDirectoryIfExistsAndEmpty(string wkPath)
        {
            if (!Directory.Exists(wkPath))
                return;

            DirectoryInfo wkPathInfo = new DirectoryInfo(wkPath);

            if (wkPathInfo.GetFiles().Length != 0
             || wkPathInfo.GetDirectories().Length != 0)
            {
                throw new CmClientException("MKWORKSPACE_DYNAMIC_ALREADY_EXISTS", wkPath);
            }

            wkPathInfo.Delete();
        }
    }
}
