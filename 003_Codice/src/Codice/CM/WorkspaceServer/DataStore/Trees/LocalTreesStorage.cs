/*
 * Keeps an on-disk cache of serialized workspace trees in a cachedtrees folder under the workspace
 * config directory. Each file is named with a mount prefix followed by the changeset id. Saving a
 * tree first deletes every file with that prefix, so a mount normally keeps a single cached
 * changeset. Loads return null for a missing, unreadable or out-of-date file, and delete the
 * out-of-date one. Beside the trees, a mounttimestamp.dat file maps mount prefixes to server
 * timestamps, and one static lock serializes all of these operations except the size check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

using Codice.Client.Common.GameUI;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.WorkspaceServer.DataStore.Trees
{
    public static class LocalTreesStorage
    {
        /// <summary>
        /// Writes the tree for csetId, replacing any earlier cached changeset of the same mount.
        /// Failures are logged and not rethrown. The timestamp is updated only after the tree file
        /// has been written, so a failed save or a null serverTimestamp leaves the stored timestamp
        /// unchanged.
        /// </summary>
        public static void SaveTree(WorkspaceInfo wkInfo, MountPointId mountId, long csetId,
           string rootCmPath, TreeNode tree, long? serverTimestamp)
        {
            lock (mLock)
            {
                string prefix = GetMountPrefix(mountId);

                // Cleaning previous cached trees before saving the new one
                CleanExistingCachedTrees(wkInfo, prefix);

                string filePath = GetFilePath(wkInfo, prefix, csetId);

                try
                {
                    SaveTree(filePath, rootCmPath, tree);
                    if (serverTimestamp != null)
                        UpdateMountTimestamp(wkInfo, mountId, (long)serverTimestamp);
                    
                    mLog.InfoFormat("Saved file tree: {0}", filePath);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("The file {0} couldn't be written: Error: {1}", 
                        filePath, ex.Message);
                    mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Returns null in three cases: there is no file for this changeset; reading fails, in
        /// which case the file is kept; or the serializer rejects the content because of its
        /// version or root path, in which case the file is deleted so later loads miss.
        /// </summary>
        public static MountTreeContent<TreeNode> LoadAsTreeNode(WorkspaceInfo wkInfo, 
            MountPointId mountId, long csetId, string rootCmPath)
        {
            lock (mLock)
            {
                string filePath = GetExistingTreePath(wkInfo, mountId, csetId);
                if (filePath == null)
                    return null;

                MountTreeContent<TreeNode> result;

                try
                {
                    result = ReadAsTreeNode(rootCmPath, filePath);
                    mLog.InfoFormat("Read file tree (treenode): {0}", filePath);
                }
                catch (Exception ex)
                {
                    LogAccessError(mountId, csetId, ex);
                    return null;
                }

                if (result == null)
                {
                    LogNotValidContent(mountId, csetId);
                    // File Invalidate
                    DeleteFile(filePath);
                }

                return result;
            }
        }

        /// <summary>
        /// Has the same outcomes as LoadAsTreeNode. The read time comes from Environment.TickCount
        /// deltas and is only logged.
        /// </summary>
        public static MountTreeContent<ConfigurationTreeNode> LoadAsConfigurationNode(WorkspaceInfo wkInfo, 
            MountPoint mount, long csetId, string rootCmPath)
        {
            lock (mLock)
            {
                string filePath = GetExistingTreePath(wkInfo, mount.Id, csetId);
                if (filePath == null)
                    return null;

                int now = System.Environment.TickCount;

                MountTreeContent<ConfigurationTreeNode> result = null;

                try
                {
                    result = ReadAsConfigurationNode(mount, rootCmPath, filePath);
                    mLog.InfoFormat("Read file tree (confnode): {0} in {1} ms", 
                        filePath, System.Environment.TickCount - now);
                }
                catch (Exception ex)
                {
                    LogAccessError(mount.Id, csetId, ex);
                    return null;
                }

                if (result == null)
                {
                    LogNotValidContent(mount.Id, csetId);
                    // File Invalidate
                    DeleteFile(filePath);
                }

                return result;
            }
        }

        /// <summary>
        /// Removes only the file for this changeset; the mount's timestamp entry is kept.
        /// </summary>
        public static void DeleteTree(WorkspaceInfo wkInfo, MountPointId mountId, long csetId)
        {
            lock (mLock)
            {
                string filePath = GetMountFilePath(wkInfo, mountId, csetId);

                DeleteFile(filePath);
            }
        }

        /// <summary>
        /// Returns true as soon as one file exceeds the limit, without summing sizes.
        /// Subdirectories are skipped, and mounttimestamp.dat is checked like any other file. A
        /// missing folder or any error gives false, and this method does not take the lock.
        /// </summary>
        public static bool IsAnyCachedTreeBiggerThan(WorkspaceInfo wkInfo, int sizeInMb)
        {
            try
            {
                string dataFolder = GetDataFolder(wkInfo);
                if (!Directory.Exists(dataFolder))
                    return false;

                // The cast comes before the multiplication so large limits do not overflow Int32:
                // for example, 4096 MB gives 4,294,967,296 bytes.
                long sizeInBytes = (long)sizeInMb * 1024 * 1024;
                string[] allCachedTrees = Directory.GetFileSystemEntries(
                    GetOrCreateDataFolder(wkInfo), "*");
                foreach (string cachedTree in allCachedTrees)
                {
                    if (!File.Exists(cachedTree))
                    {
                        continue;
                    }

                    // check faster if it's needed to iterate over all the files before
                    // getting the directory total size
                    FileInfo fInfo = new FileInfo(cachedTree);
                    if (fInfo.Length > sizeInBytes)
                        return true;
                }
                return false;
            }
            catch(Exception e)
            {
                mLog.WarnFormat(
                    "The size of the cached trees couldn't be calculated. Error: {0}",
                    e.Message);
                return false;
            }
        }

        /// <summary>
        /// Looks up the timestamp stored under this mount's prefix and returns null when the file
        /// is missing or has no entry for that prefix. It uses GetDataFolder, so a read never
        /// creates the folder.
        /// </summary>
        public static long? GetSecurityTimestamp(WorkspaceInfo wkInfo, MountPointId mountId)
        {
            string fileTimestampPath = MountTimestampFile.GetFilePath(
                GetDataFolder(wkInfo));

            string prefix = GetMountPrefix(mountId);

            lock (mLock)
            {
                return MountTimestampFile.GetTimestamp(prefix, fileTimestampPath);
            }
        }

        /// <summary>
        /// Forgets a mount entirely by removing all of its cached tree files and its timestamp
        /// entry.
        /// </summary>
        public static void DeleteTreeForMount(WorkspaceInfo wkInfo, MountPointId mountId)
        {
            string fileTimestampPath = MountTimestampFile.GetFilePath(
                GetDataFolder(wkInfo));

            string prefix = GetMountPrefix(mountId);

            lock (mLock)
            {
                CleanExistingCachedTrees(wkInfo, prefix);

                MountTimestampFile.DeleteMount(prefix, fileTimestampPath);
            }
        }

        public static void UpdateMountTimestamp(WorkspaceInfo wkInfo, MountPointId mountId,
            long newTimestamp)
        {
            string prefix = GetMountPrefix(mountId);
            string fileTimestampPath = MountTimestampFile.GetFilePath(
                GetOrCreateDataFolder(wkInfo));

            lock (mLock)
            {
                MountTimestampFile.UpdateMountTimestamp(prefix, newTimestamp,
                    fileTimestampPath);
            }
        }

        /// <summary>
        /// Returns the changeset id encoded in the name of the last matching file, or -1 when there
        /// is no such file or its name does not parse. Because SaveTree clears the prefix before
        /// writing, there is normally at most one such file.
        /// </summary>
        public static long GetCachedCset(WorkspaceInfo wkInfo, MountPointId mountId)
        {
            lock (mLock)
            {
                string prefix = GetMountPrefix(mountId);

                string[] existingFiles = GetExistingCachedTrees(wkInfo, prefix);
                return (existingFiles == null || existingFiles.Length == 0) ?
                    -1 : GetCachedCsetFromFilePath(existingFiles[existingFiles.Length - 1], prefix);
            }
        }

        const string SEPARATOR = ".";
        /// <summary>
        /// The lock is static, so it covers every workspace in the process.
        /// </summary>
        static object mLock = new object();
        static readonly ILog mLog = LogManager.GetLogger("LocalTreeStorage");

        static MountTreeContent<TreeNode> ReadAsTreeNode(string rootCmPath, string filePath)
        {

            using (FileStream stream = new FileStream(
                filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                PlasticBinaryReader reader = new PlasticBinaryReader(stream);
                return LocalTreeSerializator.DeserializeAsTreeNode(rootCmPath, reader);
            }
        }

        static MountTreeContent<ConfigurationTreeNode> ReadAsConfigurationNode(
            MountPoint mount, string rootCmPath, string filePath)
        {

            using (FileStream stream = new FileStream(
                filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                PlasticBinaryReader reader = new PlasticBinaryReader(stream);
                return LocalTreeSerializator.DeserializeAsConfigurationNode(
                    mount, rootCmPath, reader);
            }
        }

        /// <summary>
        /// FileMode.Create truncates any existing file of the same name.
        /// </summary>
        static void SaveTree(string filePath, string rootCmPath, TreeNode tree)
        {
            using (FileStream stream = new FileStream(
                filePath, FileMode.Create, FileAccess.Write))
            {
                PlasticBinaryWriter writter = new PlasticBinaryWriter(stream);
                LocalTreeSerializator.Serialize(writter, rootCmPath, tree);
                writter.Close();
            }
        }

        static string GetExistingTreePath(WorkspaceInfo wkInfo, MountPointId mountId, long csetId)
        {
            string filePath = GetMountFilePath(wkInfo, mountId, csetId);
            if (!File.Exists(filePath))
                return null;
            return filePath;
        }

        /// <summary>
        /// The file name is the prefix followed by the changeset id: with prefix "abc." the file
        /// abc.57 yields 57, and a non-numeric remainder yields -1.
        /// </summary>
        static long GetCachedCsetFromFilePath(string filePath, string prefix)
        {
            string file = Path.GetFileName(filePath);
            string cset = file.Substring(prefix.Length);
            if (long.TryParse(cset, out long result))
                return result;
            return -1;
        }

        static string GetMountFilePath(WorkspaceInfo wkInfo, MountPointId mountId, long csetId)
        {
            return GetFilePath(wkInfo, GetMountPrefix(mountId), csetId);
        }

        static string GetFilePath(WorkspaceInfo wkInfo, string prefix, long csetId)
        {
            // No extension is added, so the file name is exactly the prefix plus the changeset id.
            return Path.Combine(GetOrCreateDataFolder(wkInfo), prefix + csetId);
        }

        /// <summary>
        /// Creates the folder on demand, so every path helper that calls this method can change the
        /// disk.
        /// </summary>
        static string GetOrCreateDataFolder(WorkspaceInfo wkInfo)
        {
            string res = GetDataFolder(wkInfo);
            if (!Directory.Exists(res))
                Directory.CreateDirectory(res);

            return res;
        }

        static string GetDataFolder(WorkspaceInfo wkInfo)
        {
            string wkConfigDir = WorkspaceConfigFile.GetWkConfigPath(wkInfo);

            return Path.Combine(wkConfigDir, "cachedtrees");
        }

        static void CleanExistingCachedTrees(WorkspaceInfo wkInfo, string mountPrefix)
        {
            string[] existingFiles = GetExistingCachedTrees(wkInfo, mountPrefix);
            if (existingFiles == null || existingFiles.Length == 0)
                return;

            foreach (string existingFile in existingFiles)
                DeleteFile(existingFile);
        }

        /// <summary>
        /// The pattern prefix + "*" matches every cached changeset of the mount.
        /// </summary>
        static string[] GetExistingCachedTrees(WorkspaceInfo wkInfo, string prefix)
        {
            return Directory.GetFileSystemEntries(
                GetOrCreateDataFolder(wkInfo), prefix + "*");
        }

        /// <summary>
        /// Stores server timestamps per mount in one binary file: an Int32 entry count followed,
        /// for each entry, by a length-prefixed string key and an Int64 timestamp. The key passed
        /// in as mountId is the mount prefix from GetMountPrefix, not the raw id.
        /// </summary>
        static class MountTimestampFile
        {
            internal static void UpdateMountTimestamp(string mountId, long timestamp, string filePath)
            {
                var entries = ReadEntries(filePath);
                Entry mountEntry = entries.Find(e => e.Mount.Equals(mountId));
                // An existing entry with the same timestamp causes no write. Otherwise the entry
                // is changed or appended, and the whole file is rewritten.
                if (mountEntry != null)
                {
                    if (mountEntry.Timestamp == timestamp)
                        return;

                    mountEntry.Timestamp = timestamp;
                    WriteEntries(entries, filePath);
                }
                else
                {
                    entries.Add(new Entry(mountId, timestamp));

                    WriteEntries(entries, filePath);
                }
            }

            /// <summary>
            /// Scans the file directly and returns the value of the first matching key, without
            /// building the entry list.
            /// </summary>
            internal static long? GetTimestamp(string mountId, string filePath)
            {
                if (!File.Exists(filePath))
                    return null;

                using (FileStream fileStream = new FileStream(filePath, FileMode.Open))
                {
                    using (BinaryReader binaryReader = new BinaryReader(fileStream))
                    {
                        int entriesCount = binaryReader.ReadInt32();
                        for (int i = 0; i < entriesCount; i++)
                        {
                            string mountIdKey = binaryReader.ReadString();
                            long timestamp = binaryReader.ReadInt64();

                            if (mountIdKey.Equals(mountId))
                                return timestamp;
                        }

                        return null;
                    }
                }
            }

            internal static void DeleteMount(string mountId, string filePath)
            {
                var entries = ReadEntries(filePath);
                // return if nothing is removed
                if (entries.RemoveAll(e => e.Mount.Equals(mountId)) == 0)
                    return;

                WriteEntries(entries, filePath);
            }

            internal static string GetFilePath(string basePath)
            {
                return Path.Combine(basePath, MOUNT_TIMESTAMP);
            }

            static List<Entry> ReadEntries(string filePath)
            {
                if (!File.Exists(filePath))
                    return new List<Entry>(0);

                using (FileStream fileStream = new FileStream(filePath, FileMode.Open))
                {
                    using (BinaryReader binaryReader = new BinaryReader(fileStream))
                    {
                        // The header count sizes the list, and exactly that many entries are read.
                        int count = binaryReader.ReadInt32();
                        List<Entry> entries = new List<Entry>(count);
                        for (int i = 0; i < count; i++)
                            entries.Add(new Entry(
                                binaryReader.ReadString(), 
                                binaryReader.ReadInt64()));

                        return entries;
                    }
                }
            }

            static void WriteEntries(List<Entry> entries, string filePath)
            {
                // FileMode.Create replaces the previous content, so the file always holds the full
                // list.
                using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                {
                    using (BinaryWriter binaryWriter = new BinaryWriter(fileStream))
                    {
                        binaryWriter.Write(entries.Count);
                        foreach (Entry entry in entries)
                        {
                            binaryWriter.Write(entry.Mount);
                            binaryWriter.Write(entry.Timestamp);
                        }
                    }
                }
            }

            class Entry
            {
                internal readonly string Mount;

                internal long Timestamp;

                internal Entry(string mount, long timestamp)
                {
                    Mount = mount;
                    Timestamp = timestamp;
                }
            }

            const string MOUNT_TIMESTAMP = "mounttimestamp.dat";
        }

        /// <summary>
        /// Mounts at the root, or directly below it, use their own id plus "." as the prefix. For
        /// deeper mounts, SHA-1 hashes the 16-byte ids of the mount and of each ancestor up to and
        /// including the one whose parent is root, leaving the root id out. The prefix is then the
        /// hex digest plus ".".
        /// </summary>
        static string GetMountPrefix(MountPointId mountId)
        {
            if (mountId.IsRoot)
                return mountId.Id.ToString() + SEPARATOR;

            if (mountId.Parent.IsRoot)
                return mountId.Id.ToString() + SEPARATOR;

            using(SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider())
            {
                // The loop walks up while the parent is not root and stops on the top-level mount,
                // whose id goes into the final block.
                while (!mountId.Parent.IsRoot)
                {
                    sha.TransformBlock(mountId.Id.ToByteArray(),
                        0, 16, null, 0);
                    mountId = mountId.Parent;
                }

                sha.TransformFinalBlock(mountId.Id.ToByteArray(), 0, 16);

                return ConvertHashToHexString(sha.Hash) + SEPARATOR;
            }
        }

        /// <summary>
        /// Turns each byte into two uppercase hex digits without branching. (b - 10) &gt;&gt; 31 is
        /// -1 for b below 10 and 0 otherwise, so the digit is 55 + b - 7 = 48 + b ('0'-'9') or 55 +
        /// b ('A'-'F'). For byte 0x3C, the high nibble 3 gives '3' and the low nibble 12 gives 67,
        /// which is 'C'.
        /// </summary>
        static string ConvertHashToHexString(byte[] hash)
        {
            char[] result = new char[hash.Length * 2];
            int b;
            for (int i = 0; i < hash.Length; i++)
            {
                b = (hash[i] >> 4);
                result[i * 2] = (char)(55 + b + (((b - 10) >> 31) & -7));
                b = (hash[i] & 0xF);
                result[i * 2 + 1] = (char)(55 + b + (((b - 10) >> 31) & -7));
            }

            return new string(result);
        }

        /// <summary>
        /// A missing file is not an error, and delete failures are only logged, so callers never
        /// get an exception from here.
        /// </summary>
        static void DeleteFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return;

                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("The file {0} couldn't be deleted. Error: {1}", 
                    filePath, ex.Message);
            }
        }

        static void LogNotValidContent(MountPointId mountId, long csetId)
        {
            mLog.InfoFormat(
                "Local cached tree discarded because the content is out of date. Tree: mount:{0} - cs:{1}", 
                MountPointIdParser.GetString(mountId), csetId);
        }

        /// <summary>
        /// Logs the message as an error, and the stack trace only at debug level.
        /// </summary>
        static void LogAccessError(MountPointId mountId, long csetId, Exception ex)
        {
            mLog.ErrorFormat(
                "The tree file (mount:{0} - cs:{1}) couldn't be read due to the " +
                " following error: {2}", MountPointIdParser.GetString(mountId), csetId, ex.Message);
            mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
        }
    }
}
