/*
 * Maps node ids to files spread across 500 subfolders of a base path. The folder is chosen by id
 * modulo 500, so id 1234 lives in folder 234 as file 1234.
 */
using System.IO;
using Codice.LogWrapper;

namespace VcsTray.Vfs.Writable
{
    internal class WorkspaceLocalFiles
    {
        private const ulong SHARDING_LEVEL = 500;
        private readonly string[] mFolders;
         
        private WorkspaceLocalFiles(string[] folders)
        {
            mFolders = folders;
        }

        internal static WorkspaceLocalFiles Build(string basePath)
        {
            string[] folders = new string[SHARDING_LEVEL];

            // All 500 folders are created up front, so later path lookups never have to create
            // one.
            for (ulong folderId = 0; folderId < SHARDING_LEVEL; folderId++)
            {
                string folderPath = GetFolderPath(basePath, folderId);
                Directory.CreateDirectory(folderPath);
                folders[folderId] = folderPath;
            }

            return new WorkspaceLocalFiles(folders);
        }

        internal string GetPathForFile(ulong nodeId)
        {
            return GetFilePath(mFolders, nodeId);
        }
        
        internal void Delete(ulong id)
        {
            mLog.InfoFormat("Deleting file {0}", id);

            string filePath = GetFilePath(mFolders, id);
            // A missing file is not treated as an error, and only the log line remains.
            if (!File.Exists(filePath))
                return;

            File.Delete(filePath);
        }

        private static string GetFolderPath(string basePath, ulong id)
        {
            return basePath + Path.DirectorySeparatorChar + id % SHARDING_LEVEL;
        }
        
        private static string GetFilePath(string[] folders, ulong id)
        {
            return folders[id % SHARDING_LEVEL] + Path.DirectorySeparatorChar + id;
        }

        static readonly ILog mLog = LogManager.GetLogger("TemporaryPath");
    }
}
