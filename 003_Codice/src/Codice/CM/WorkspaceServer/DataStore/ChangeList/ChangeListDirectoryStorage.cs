/*
 * Maps changelist names to files inside one storage folder, which is created on construction if it
 * does not exist, and lists or deletes those files.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.Utils;

namespace Codice.CM.WorkspaceServer.DataStore.ChangeList
{
    internal class ChangeListDirectoryStorage
    {
        public ChangeListDirectoryStorage(string changeListStorageFolder)
        {
            if (!Directory.Exists(changeListStorageFolder))
                Directory.CreateDirectory(changeListStorageFolder);

            mChangeListStorageFolder = changeListStorageFolder;
        }

        public List<string> GetChangeLists()
        {
            // Returns every file in the folder whatever its name, so any file placed there is
            // listed as a changelist.
            return new List<string>(Directory.GetFiles(mChangeListStorageFolder));
        }

        public void DeleteChangeList(string changeListFileName)
        {
            string changeListFullFilePath = GetChangeListFullFilePath(changeListFileName);
            DeleteChangeListFile(changeListFullFilePath);
        }

        public void DeleteChangeListFile(string changeListFullFile)
        {
            File.Delete(changeListFullFile);
        }

        internal string GetChangeListFullFilePath(string changeListFileName)
        {
            // The name is made file-safe and then lowercased, so names that differ only in case,
            // such as "Fixes" and "fixes", map to the same file.
            return Path.Combine(mChangeListStorageFolder,
                EscapeChangeListName(changeListFileName).ToLower(CultureInfo.CurrentCulture));
        }

        string EscapeChangeListName(string changeListFileName)
        {
            return SafeFilename.GetSafeFileName(changeListFileName);
        }

        string mChangeListStorageFolder;
    }
}
