using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using Codice.LogWrapper;

namespace Codice.CM.WorkspaceServer.DataStore.Configuration
{
    /// <summary>
    /// Reads/Writes the Fully Checked Directories of a workspace
    /// </summary>
    public static class FullyCheckedDirectoriesStorage
    {
        /// <summary> Asks for the storage path depending of the workspace and saves the directories in the file located at that path. </summary>
        /// <param name="wkInfo"> A valid <see cref="Codice.CM.Common.WorkspaceInfo"/> to request the storage path in order to store the directories. </param>
        /// <param name="dirs"> A list of directories to store. </param>
        public static void Save(WorkspaceInfo wkInfo, List<FullyCheckedDirectory> dirs)
        {
            string path = GetConfigFilePath(wkInfo);

            SaveToFile(dirs, path);
        }

        /// <summary> Asks for the storage path depending of the workspace and loads the directories from the file stored at that path. </summary>
        /// <param name="wkInfo"> A valid <see cref="Codice.CM.Common.WorkspaceInfo"/> to request the storage path in order to load the directories. </param>
        /// <returns> A list containing the directories saved at the storage path. </returns>
        public static List<FullyCheckedDirectory> Load(WorkspaceInfo wkInfo)
        {
            string path = GetConfigFilePath(wkInfo);

            // A NotSupportedException from LoadFromFile signals the old file layout; it is only
            // rethrown by ParseLine, so other parse errors never reach this handler.
            try {
                return LoadFromFile(path);
            } catch (NotSupportedException) {
                mLog.InfoFormat("The fully checked directories for workspace {0} are stored with and old version.", wkInfo.ClientPath);

                // The old layout keys lines by a Guid instead of a mount point id, so a resolver
                // built from the workspace maps each Guid to its mount.
                List<FullyCheckedDirectory> dirs = LoadWithOldFormat(
                    path, OldFormatMountPointIdResolver.Build(wkInfo));

                // re-save as new format
                Write(dirs, path);
                return dirs;
            }
        }

        /// <summary> Gets the storage path associated with the workspace info as: '{WorkspaceConfigPath}/plastic.fullycheckeddirectories'. </summary>
        /// <param name="wkInfo"> A valid <see cref="Codice.CM.Common.WorkspaceInfo"/> to get the storage path. </param>
        /// <returns> A string <see cref="String"/> with the storage path. </returns>
        public static string GetConfigFilePath(WorkspaceInfo wkInfo)
        {
            string plasticApplicationStoragePath = WorkspaceConfigFile.GetWkConfigPath(wkInfo);
            return Path.Combine(plasticApplicationStoragePath, FULLY_CHECKED_DIRECTORIES_FILENAME);
        }

        /// <summary> Saves the directories of the list in the filePath as a text file. </summary>
        /// <param name="dirs"> A list of directories to store in the filePath. </param>
        /// <param name="filePath"> A valid string <see cref="String"/> with the path to store the directories. </param>
        public static void SaveToFile(List<FullyCheckedDirectory> dirs, string filePath)
        {
            // The comparer makes the set drop duplicate directories; the loop below re-adds the
            // same items and changes nothing.
            HashSet<FullyCheckedDirectory> set = new HashSet<FullyCheckedDirectory>(dirs,
                new FullyCheckedDirectoryEqualityComparer());

            foreach (FullyCheckedDirectory dir in dirs)
                set.Add(dir);

            Write(set, filePath);
        }

        /// <summary> Loads a list of directories from a file located at the filePath as a text file. </summary>
        /// <param name="filePath"> A valid string <see cref="String"/> with the path to read the directories file. </param>
        /// <returns> A list with the directories read. </returns>
        public static List<FullyCheckedDirectory> LoadFromFile(string filePath)
        {
            if (!File.Exists(filePath))
                return new List<FullyCheckedDirectory>(0);

            return Read(filePath);
        }

        static void Write(IEnumerable<FullyCheckedDirectory> dirs, string filePath)
        {
            // StreamWriter truncates any existing file, so the file holds exactly the given
            // directories after each save.
            using (TextWriter writer = new StreamWriter(filePath)) {
                foreach (FullyCheckedDirectory dir in dirs) {
                    // Each line is "mountId:itemId", using the mount point id's string form and
                    // the colon separator.
                    writer.WriteLine(string.Format("{0}{1}{2}",
                        MountPointIdParser.GetString(dir.MountId),
                        SEPARATOR_CHAR,
                        dir.ItemId));
                }
            }
        }

        static List<FullyCheckedDirectory> Read(string filePath)
        {
            List<FullyCheckedDirectory> dirs = new List<FullyCheckedDirectory>();

            using (TextReader reader = new StreamReader(filePath)) {
                string line;
                // Lines that fail to parse are skipped, so a damaged line loses one entry rather
                // than the whole list.
                while ((line = reader.ReadLine()) != null) {
                    FullyCheckedDirectory dir = ParseLine(line);
                    if (dir == null)
                        continue;

                    dirs.Add(dir);
                }
            }

            return dirs;
        }

        static FullyCheckedDirectory ParseLine(string line)
        {
            string[] lineFields = GetLineFields(line);
            if (lineFields.Length != 2)
                return null;

            MountPointId mountId;
            try {
                // NotSupportedException must propagate so Load can switch to the old format; any
                // other parse failure only drops the line.
                mountId = MountPointIdParser.Parse(lineFields[0]);

                if (mountId == null)
                    return null;
            } catch (NotSupportedException) {
                throw;
            } catch {
                return null;
            }

            long itemId;
            if (!long.TryParse(lineFields[1], out itemId))
                return null;

            return new FullyCheckedDirectory(mountId, itemId);
        }

        static List<FullyCheckedDirectory> LoadWithOldFormat(
            string filePath, OldFormatMountPointIdResolver mountPointIdResolver)
        {
            List<FullyCheckedDirectory> dirs = new List<FullyCheckedDirectory>();

            using (TextReader reader = new StreamReader(filePath)) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    FullyCheckedDirectory dir = ParseOldFormatLine(line, mountPointIdResolver);
                    if (dir == null)
                        continue;

                    dirs.Add(dir);
                }
            }

            return dirs;
        }

        static FullyCheckedDirectory ParseOldFormatLine(
            string line, OldFormatMountPointIdResolver mountPointResolver)
        {
            string[] lineFields = GetLineFields(line);
            if (lineFields.Length != 2)
                return null;

            MountPointId mountId;
            try {
                // An invalid Guid text throws here and the line is skipped.
                mountId = mountPointResolver.GetMountPointId(new Guid(lineFields[0]));

                if (mountId == null)
                    return null;
            } catch {
                return null;
            }

            long itemId;
            if (!long.TryParse(lineFields[1], out itemId))
                return null;

            return new FullyCheckedDirectory(mountId, itemId);
        }

        static string[] GetLineFields(string line)
        {
            // Empty entries are removed, so a line with a doubled or trailing colon still yields
            // two fields.
            line = line.Trim();
            return line.Split(new char[] { SEPARATOR_CHAR }, StringSplitOptions.RemoveEmptyEntries);
        }

        const char SEPARATOR_CHAR = ':';
        const string FULLY_CHECKED_DIRECTORIES_FILENAME = "plastic.fullycheckeddirectories";

        static readonly ILog mLog = LogManager.GetLogger("FullyCheckedDirectoriesStorage");
    }
}
