/*
 * Persists, per workspace, the ids of items that hold conflict markers, grouped by mount, in one
 * JSON file in the workspace configuration location. The workspace overloads only resolve the file
 * path and forward to the path-based overloads. Each of those reads the whole file, changes the
 * in-memory list and writes it back. Reads never throw: a missing, empty, unreadable or malformed
 * file reads as an empty list, and incomplete entries are dropped. Writes go through a temporary
 * file and an atomic replace, and a list that ends up empty deletes the file instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer.DataStore.Configuration;
using Codice.LogWrapper;
using Codice.Utils;

using Newtonsoft.Json;

namespace Codice.CM.WorkspaceServer.DataStore.Merge
{
    public static class ConflictMarkersDataStore
    {
        public static void Save(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            HashSet<long> itemIds)
        {
            Save(GetFilePath(wkInfo), mountId, itemIds);
        }

        public static HashSet<long> GetItemIds(
            WorkspaceInfo wkInfo,
            MountPointId mountId)
        {
            return GetItemIds(GetFilePath(wkInfo), mountId);
        }

        public static void Remove(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            HashSet<long> itemIds)
        {
            Remove(GetFilePath(wkInfo), mountId, itemIds);
        }

        public static void CleanMount(
            WorkspaceInfo wkInfo,
            MountPointId mountId)
        {
            CleanMount(GetFilePath(wkInfo), mountId);
        }

        public static void CleanAll(WorkspaceInfo wkInfo)
        {
            CleanAll(GetFilePath(wkInfo));
        }

        public static IDictionary<MountPointId, HashSet<long>> GetAll(WorkspaceInfo wkInfo)
        {
            return GetAll(GetFilePath(wkInfo));
        }

        // implementation, these are used for testing purposes as well

        public static void Save(
            string filePath,
            MountPointId mountId,
            HashSet<long> itemIds)
        {
            // Null or empty input returns before the file is read or written.
            if (itemIds == null || itemIds.Count == 0)
                return;

            // A failed read yields an empty list, so saving after such a failure replaces the old
            // file content with only this mount's ids.
            List<SerializableItemIdsPerMount> storedData = ReadFromFile(filePath);

            SerializableItemIdsPerMount itemIdsPerMount = FindMount(storedData, mountId);

            if (itemIdsPerMount == null)
            {
                itemIdsPerMount = new SerializableItemIdsPerMount();
                itemIdsPerMount.MountId = MountPointIdParser.GetString(mountId);
                itemIdsPerMount.ItemIds = new HashSet<long>();

                storedData.Add(itemIdsPerMount);
            }

            // HashSet.Add ignores ids already present, so saving {1, 2} onto a stored {2, 3}
            // leaves {1, 2, 3}.
            foreach (long itemId in itemIds)
                itemIdsPerMount.ItemIds.Add(itemId);

            WriteToFile(storedData, filePath);
        }

        public static HashSet<long> GetItemIds(
            string filePath,
            MountPointId mountId)
        {
            // A mount with no entry gives a new empty set rather than null. The set comes from a
            // fresh read of the file, so changing it does not change what is stored.
            SerializableItemIdsPerMount itemIdsPerMount =
                FindMount(ReadFromFile(filePath), mountId);

            if (itemIdsPerMount == null)
                return new HashSet<long>();

            return itemIdsPerMount.ItemIds;
        }

        public static void Remove(
            string filePath,
            MountPointId mountId,
            HashSet<long> itemIds)
        {
            if (itemIds == null || itemIds.Count == 0)
                return;

            List<SerializableItemIdsPerMount> storedData = ReadFromFile(filePath);

            SerializableItemIdsPerMount itemIdsPerMount = FindMount(storedData, mountId);

            if (itemIdsPerMount == null)
                return;

            // hadItems becomes true once at least one id was really present; when none were, the
            // file is left untouched. Example: stored {1, 2}, removing {2, 5} drops 2 and rewrites
            // the file with {1}.
            bool hadItems = false;
            foreach (long itemId in itemIds)
                hadItems |= itemIdsPerMount.ItemIds.Remove(itemId);

            if (!hadItems)
                return;

            // An emptied mount entry is dropped; if it was the last entry, WriteToFile deletes the
            // file.
            if (itemIdsPerMount.ItemIds.Count == 0)
                storedData.Remove(itemIdsPerMount);

            WriteToFile(storedData, filePath);
        }

        public static void CleanMount(
            string filePath,
            MountPointId mountId)
        {
            List<SerializableItemIdsPerMount> storedData = ReadFromFile(filePath);

            SerializableItemIdsPerMount itemIdsPerMount = FindMount(storedData, mountId);

            if (itemIdsPerMount == null)
                return;

            // Drops the mount's whole entry whatever ids it holds; the file is deleted when no
            // other mount remains.
            storedData.Remove(itemIdsPerMount);

            WriteToFile(storedData, filePath);
        }

        public static void CleanAll(string filePath)
        {
            if (!File.Exists(filePath))
                return;

            File.Delete(filePath);
        }

        public static IDictionary<MountPointId, HashSet<long>> GetAll(string filePath)
        {
            Dictionary<MountPointId, HashSet<long>> items =
                new Dictionary<MountPointId, HashSet<long>>();

            // Dictionary.Add throws on a repeated mount, which Save avoids by always reusing the
            // entry FindMount returns. The returned sets are the freshly deserialized ones.
            foreach (SerializableItemIdsPerMount item in ReadFromFile(filePath))
                items.Add(
                    MountPointIdParser.Parse(item.MountId),
                    item.ItemIds);

            return items;
        }

        static List<SerializableItemIdsPerMount> ReadFromFile(string filePath)
        {
            if (!File.Exists(filePath))
                return new List<SerializableItemIdsPerMount>();

            // Any exception from reading or deserializing is logged and turned into an empty list,
            // so callers cannot tell a broken file from a missing one.
            try
            {
                string fileContent = File.ReadAllText(filePath);

                if (string.IsNullOrEmpty(fileContent))
                    return new List<SerializableItemIdsPerMount>();

                List<SerializableItemIdsPerMount> storedData =
                    JsonConvert.DeserializeObject<List<SerializableItemIdsPerMount>>(fileContent);

                // JSON text that is just null deserializes to a null list, handled here like an
                // empty file.
                if (storedData == null)
                    return new List<SerializableItemIdsPerMount>();

                RemoveIncompleteEntries(storedData);

                return storedData;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to read the file '{0}': {1}", filePath, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                return new List<SerializableItemIdsPerMount>();
            }
        }

        static void WriteToFile(List<SerializableItemIdsPerMount> data, string filePath)
        {
            // An empty list is stored as no file at all, and ReadFromFile reads a missing file as
            // empty, so both states mean the same.
            if (data == null || data.Count == 0)
            {
                CleanAll(filePath);
                return;
            }

            // in order to make sure that we never write a corrupt file, we will write to a .tmp file
            // and then perform an atomic move

            string tmpFilePath = filePath + TMP_FILE_EXTENSION;

            File.WriteAllText(
                tmpFilePath,
                JsonConvert.SerializeObject(data, Formatting.Indented));

            FileOperations.AtomicReplace(tmpFilePath, filePath);
        }

        static void RemoveIncompleteEntries(List<SerializableItemIdsPerMount> storedData)
        {
            // Walks backwards so RemoveAt does not shift entries still to be visited. An entry is
            // dropped when it is null or lacks its mount id or its id set, as JSON missing those
            // fields leaves them null.
            for (int i = storedData.Count - 1; i >= 0; i--)
            {
                if (storedData[i] != null &&
                    storedData[i].MountId != null &&
                    storedData[i].ItemIds != null)
                    continue;

                storedData.RemoveAt(i);
            }
        }

        static SerializableItemIdsPerMount FindMount(
            List<SerializableItemIdsPerMount> storedData, MountPointId mountId)
        {
            // Mounts are matched by string form, the same form Save stores, so Save and FindMount
            // agree on which entry belongs to a mount.
            string mountIdStr = MountPointIdParser.GetString(mountId);

            foreach (SerializableItemIdsPerMount item in storedData)
            {
                if (item.MountId == mountIdStr)
                    return item;
            }

            return null;
        }

        static string GetFilePath(WorkspaceInfo wkInfo)
        {
            // The same path serves every mount of the workspace;
            // WorkspaceConfigFile.InitWkConfigFile combines the workspace with the file name.
            return WorkspaceConfigFile.InitWkConfigFile(
                wkInfo, CONTENT_FILE_NAME);
        }

        /// <summary>
        /// JSON shape of one file entry: the mount id in string form and its set of item ids.
        /// </summary>
        class SerializableItemIdsPerMount
        {
            public string MountId;
            public HashSet<long> ItemIds;
        }

        const string CONTENT_FILE_NAME = "plastic.conflictmarkers";

        const string TMP_FILE_EXTENSION = ".tmp";

        static readonly ILog mLog = LogManager.GetLogger("WorkspaceDataStore");
    }
}
