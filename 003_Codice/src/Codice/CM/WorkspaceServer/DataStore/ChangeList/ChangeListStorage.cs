/*
 * Persists each changelist of a workspace as one text file in the changelists folder under the
 * workspace config path. A file holds the header lines name:, description:, ispersistent:, type:
 * and isnew:, followed by one line per mount point with its item ids, such as
 * mountpoint:<id>#idlist:5,12. Saving rewrites the whole file, and loading parses the lines back
 * in the same order. LoadChangelists reads every file in the folder and sorts the results by name
 * with an ordinal comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.CM.WorkspaceServer.DataStore.ChangeList
{
    /// <summary>
    /// Orders stored changelists by name using an ordinal comparison, so uppercase letters sort
    /// before lowercase, e.g. "Zeta" comes before "alpha".
    /// </summary>
    internal class ChangeListOrdinalComparer : IComparer<ChangeListStoreInfo>
    {
        public int Compare(ChangeListStoreInfo x, ChangeListStoreInfo y)
        {
            if (x == null && y == null) return 0;
            if (x.ChangeListInfo == null && y.ChangeListInfo == null) return 0;
            if (x.ChangeListInfo.Name == null && y.ChangeListInfo.Name == null) return 0;
            return String.Compare(x.ChangeListInfo.Name, y.ChangeListInfo.Name, StringComparison.Ordinal);
        }
    }

    public class ChangeListStorage
    {
        public static ChangeListStorage CreateFromWorkspace(WorkspaceInfo wkInfo)
        {
            return new ChangeListStorage(
                WorkspaceConfigFile.GetWkConfigPath(wkInfo));
        }

        public ChangeListStorage(string plasticStoragePath)
        {
            string changeListStorageFolder = Path.Combine(plasticStoragePath, "changelists");
            mDirectoryStorage = new ChangeListDirectoryStorage(changeListStorageFolder);
        }

        public List<ChangeListStoreInfo> LoadChangelists()
        {
            var changeLists = new List<ChangeListStoreInfo>();
            foreach (string f in mDirectoryStorage.GetChangeLists())
            {
                changeLists.Add(LoadChangeListFromFile(f));
            }
            changeLists.Sort(new ChangeListOrdinalComparer());
            return changeLists;
        }

        public ChangeListStoreInfo LoadChangeListFromName(string changeListName)
        {
            return LoadChangeListFromName(changeListName, true);
        }

        /// <summary>
        /// The lookup uses the same escaped, lowercased file name as saving does, so the name
        /// matches regardless of case.
        /// </summary>
        public ChangeListStoreInfo LoadChangeListFromName(string changeListName, bool bThrowExceptionIfNotFound)
        {
            string changeListFilePath = mDirectoryStorage.GetChangeListFullFilePath(changeListName);
            if (!File.Exists(changeListFilePath))
            {
                if (!bThrowExceptionIfNotFound)
                    return null;

                throw new CmClientException("CHANGELIST_NOT_FOUND", changeListName);
            }

            return LoadChangeListFromFile(changeListFilePath);
        }

        public void UpdateChangeList(ChangeListStoreInfo changeList)
        {
            string changeListFile = GetChangeListFile(changeList);
            // Overwrites the existing file, or creates it if it is absent, without checking that
            // the changelist was created before.
            SaveChangeList(changeList, changeListFile);
        }

        public void CreateChangeList(ChangeListStoreInfo changeList)
        {
            string changeListFile = GetChangeListFile(changeList);
            // Because file names are lowercased, creating "Fixes" while "fixes" exists also fails
            // here.
            if (File.Exists(changeListFile))
                throw new CmClientException("CHANGELIST_ALREADY_EXIST", changeList.ChangeListInfo.Name);

            SaveChangeList(changeList, changeListFile);
        }

        public void DeleteAllChangeLists()
        {
            foreach (string f in mDirectoryStorage.GetChangeLists())
            {
                mDirectoryStorage.DeleteChangeListFile(f);
            }
        }

        public void DeleteChangeList(ChangeListStoreInfo changeList)
        {
            DeleteChangeList(changeList.ChangeListInfo.Name);
        }

        public void DeleteChangeList(string changeListName)
        {
            mDirectoryStorage.DeleteChangeList(changeListName);
        }

        ChangeListStoreInfo LoadChangeListFromFile(string changeListFullPath)
        {
            ChangeListStoreInfo changeList = new ChangeListStoreInfo();
            changeList.ChangeListInfo = new ChangeListInfo();

            // FileShare.ReadWrite lets the file be read while another handle has it open for
            // writing.
            using (StreamReader reader = new StreamReader(
                new FileStream(changeListFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // ParseField strips the prefix by its length, so the line order written by
                // SaveChangeList must be kept.
                changeList.ChangeListInfo.Name = ParseField(CHANGELIST_NAME_META, reader.ReadLine());

                string line = reader.ReadLine();
                string multilineDescription = string.Empty;

                // The description may span several lines, so every line up to the one starting
                // with ispersistent: is taken as description text.
                while ((line != null) && !line.StartsWith(CHANGELIST_ISPERSISTENT_META))
                {
                    multilineDescription += line + Environment.NewLine;
                    line = reader.ReadLine();
                }

                // Remove newline count
                changeList.ChangeListInfo.Description = ParseField(CHANGELIST_DESCRIPTION_META,
                    multilineDescription.Substring(0, multilineDescription.Length - Environment.NewLine.Length));

                // Booleans were written as True or False by string.Format; Convert.ToBoolean
                // parses them, and a missing line gives null, which it turns into false.
                changeList.ChangeListInfo.IsPersistent = Convert.ToBoolean(ParseField(CHANGELIST_ISPERSISTENT_META, line));
                // A missing or unrecognized type line maps to UserDefined in GetChangeListType.
                changeList.ChangeListInfo.Type = GetChangeListType(ParseField(CHANGELIST_TYPE_META, reader.ReadLine()));
                changeList.IsNew = Convert.ToBoolean(ParseField(CHANGELIST_ISNEW_META, reader.ReadLine()));
                changeList.PerMountPointChanges = new List<MountPointRack>();

                // All lines after isnew: are mount point entries, with one MountPointRack per line
                // kept in file order.
                while ((line = reader.ReadLine()) != null)
                {
                    LoadMountPointChanges(line, changeList.PerMountPointChanges);
                }
            }

            return changeList;
        }

        void SaveChangeList(ChangeListStoreInfo changeList, string fullFilePath)
        {
            // FileMode.Create truncates any previous content, so the file holds only this save,
            // and FileShare.Read lets readers open it in the meantime.
            using (StreamWriter writer = new StreamWriter(
                new FileStream(fullFilePath, FileMode.Create, FileAccess.Write, FileShare.Read)))
            {
                writer.WriteLine(string.Format("{0}{1}", CHANGELIST_NAME_META, changeList.ChangeListInfo.Name));
                // A description containing line breaks is written as several lines, which the
                // loader joins back with Environment.NewLine.
                writer.WriteLine(string.Format("{0}{1}", CHANGELIST_DESCRIPTION_META, changeList.ChangeListInfo.Description));
                writer.WriteLine(string.Format("{0}{1}", CHANGELIST_ISPERSISTENT_META, changeList.ChangeListInfo.IsPersistent));
                writer.WriteLine(string.Format("{0}{1}", CHANGELIST_TYPE_META, GetTypeString(changeList.ChangeListInfo.Type)));
                // IsNew writes true only when the changelist is flagged new and has no mount point
                // changes, so saving a changelist that has changes clears the flag on disk.
                writer.WriteLine(string.Format("{0}{1}", CHANGELIST_ISNEW_META, IsNew(changeList)));

                // Returning here still disposes the writer through the using block, leaving a file
                // with only the header lines.
                if (changeList.PerMountPointChanges == null)
                    return;

                foreach (MountPointRack mpChanges in changeList.PerMountPointChanges)
                {
                    string idsLine = GetMountPointRackIdsLine(mpChanges);

                    writer.WriteLine(string.Format(MOUNT_POINT_RACK_FORMAT,
                        CHANGELIST_MOUNTPOINT_META, MountPointIdParser.GetString(mpChanges.MountId),
                        MOUNT_POINT_LINE_FIELDS_SEPARATOR, CHANGELIST_MOUNTPOINT_IDS_META, idsLine));
                }
            }
        }

        void LoadMountPointChanges(string mountPointChangesLine, List<MountPointRack> perMountPointChanges)
        {
            // A valid line splits on '#' into exactly two fields, the mountpoint: part and the
            // idlist: part; any other count is reported as a corrupted storage file.
            string[] rackMountFields = mountPointChangesLine.Split(MOUNT_POINT_LINE_FIELDS_SEPARATOR);

            MountPointId rackMountId;
            string[] idStrValues;
            ParseMountPountFields(rackMountFields, out rackMountId, out idStrValues);

            List<long> ids = new List<long>();
            foreach (string idStrValue in idStrValues)
                ids.Add(Int64.Parse(idStrValue));

            MountPointRack mpChanges = new MountPointRack(rackMountId);
            mpChanges.Ids = ids;
            perMountPointChanges.Add(mpChanges);
        }

        void ParseMountPountFields(string[] mountLineFields, out MountPointId rackMountId, out string[] idStrValues)
        {
            if (mountLineFields.Length != 2)
                throw new CmClientException("CHANGELIST_CORRUPTED_STORAGE_FILE");

            rackMountId = MountPointIdParser.Parse(
                ParseField(CHANGELIST_MOUNTPOINT_META, mountLineFields[0]));

            string idsValue = ParseField(CHANGELIST_MOUNTPOINT_IDS_META, mountLineFields[1]);

            // An empty id list is saved as idlist: with nothing after it, and here it becomes an
            // empty array rather than one empty entry.
            if (string.IsNullOrEmpty(idsValue))
            {
                idStrValues = new string[] { };
            }
            else
                idStrValues = idsValue.Split(CHANGELIST_ID_SEPARATOR.ToCharArray(),
                    StringSplitOptions.RemoveEmptyEntries);
        }

        static string ParseField(string meta, string line)
        {
            // A null line, which ReadLine returns at the end of the file, yields null instead of
            // throwing.
            if (line == null)
                return null;

            // Only the length of the prefix is used and its text is not compared, e.g.
            // ParseField("type:", "type:Merge") gives "Merge".
            return line.Substring(meta.Length);
        }

        string GetMountPointRackIdsLine(MountPointRack mpChanges)
        {
            if ((mpChanges.Ids == null) || mpChanges.Ids.Count == 0)
                return string.Empty;

            StringBuilder builder = new StringBuilder();
            foreach (long i in mpChanges.Ids)
                builder.AppendFormat("{0}{1}", i, CHANGELIST_ID_SEPARATOR);

            // Each id is followed by a comma, so the last character is removed, e.g. ids 5 and 12
            // give "5,12," and then "5,12".
            return builder.ToString().Remove(builder.Length - 1);
        }

        bool IsNew(ChangeListStoreInfo changeList)
        {
            if (!changeList.IsNew)
                return false;

            return changeList.PerMountPointChanges == null
                || changeList.PerMountPointChanges.Count == 0;
        }

        ChangeListType GetChangeListType(string type)
        {
            switch (type)
            {
                case DEFAULT:
                    return ChangeListType.Default;
                case USER_DEFINED:
                    return ChangeListType.UserDefined;
                case HIDDEN_CHANGES:
                    return ChangeListType.HiddenChanges;
                case MERGE:
                    return ChangeListType.Merge;
            }
            // Any text not matched above, including the unknown written for an unmapped type, is
            // read back as UserDefined.
            return ChangeListType.UserDefined;
        }

        string GetTypeString(ChangeListType changeListType)
        {
            switch (changeListType)
            {
                case ChangeListType.Default:
                    return DEFAULT;
                case ChangeListType.UserDefined:
                    return USER_DEFINED;
                case ChangeListType.HiddenChanges:
                    return HIDDEN_CHANGES;
                case ChangeListType.Merge:
                    return MERGE;
            }
            // Types outside the four mapped values are written as unknown.
            return UNKNOWN;
        }

        string GetChangeListFile(ChangeListStoreInfo changeList)
        {
            return mDirectoryStorage.GetChangeListFullFilePath(changeList.ChangeListInfo.Name);
        }

        ChangeListDirectoryStorage mDirectoryStorage;

        /// <summary>
        /// Separates item ids in the idlist: field; empty entries are dropped when the field is
        /// split.
        /// </summary>
        const string CHANGELIST_ID_SEPARATOR = ",";

        /// <summary>
        /// Line prefixes of the file header, in the order SaveChangeList writes them.
        /// </summary>
        const string CHANGELIST_NAME_META = "name:";
        const string CHANGELIST_DESCRIPTION_META = "description:";
        const string CHANGELIST_ISPERSISTENT_META = "ispersistent:";
        const string CHANGELIST_TYPE_META = "type:";
        const string CHANGELIST_ISNEW_META = "isnew:";

        /// <summary>
        /// Separates the mountpoint: and idlist: parts of each mount point line.
        /// </summary>
        const char MOUNT_POINT_LINE_FIELDS_SEPARATOR = '#';
        const string MOUNT_POINT_RACK_FORMAT = "{0}{1}{2}{3}{4}";
        const string CHANGELIST_MOUNTPOINT_META = "mountpoint:";
        const string CHANGELIST_MOUNTPOINT_IDS_META = "idlist:";

        /// <summary>
        /// Type names stored after type:, which GetTypeString and GetChangeListType must keep in
        /// step.
        /// </summary>
        const string DEFAULT = "Default";
        const string USER_DEFINED = "UserDefined";
        const string HIDDEN_CHANGES = "HiddenChanges";
        const string MERGE = "Merge";
        const string UNKNOWN = "unknown";
    }
}
