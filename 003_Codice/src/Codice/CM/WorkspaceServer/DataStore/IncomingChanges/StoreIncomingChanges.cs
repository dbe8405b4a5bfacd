/*
 * Persists the file conflicts of an incoming-changes operation as indented JSON in one workspace
 * config file, which also serves as the in-progress marker. Progress creates that file empty,
 * checks whether it exists and deletes it. FileConflicts reads, rewrites and prunes the same file,
 * and a missing or empty file reads as no conflicts. On load, each mount's revisions are fetched
 * in one batch to rebuild FileConflict objects, conflicts for unloaded items are filtered out, and
 * the file is rewritten or deleted to match.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Interfaces;
using Codice.Client.Commands.Merge;
using Codice.Client.Common;
using Codice.LogWrapper;
using Newtonsoft.Json;

namespace Codice.CM.WorkspaceServer.DataStore.IncomingChanges
{
    using Client = Codice.Client;

    public static class StoreIncomingChanges
    {
        public static class Progress
        {
            /// <summary>
            /// Marks the operation as started by creating an empty file; an existing file is kept,
            /// so conflicts already stored are not wiped.
            /// </summary>
            public static void Start(WorkspaceInfo wkInfo)
            {
                string filePath = GetFilePath(wkInfo);

                if (File.Exists(filePath))
                    return;

                File.WriteAllText(filePath, string.Empty);
            }

            /// <summary>
            /// Ends the progress state only when nothing is stored: a missing file, empty content
            /// or an empty JSON array all read as an empty list, and File.Delete does not throw
            /// when the file is already gone.
            /// </summary>
            public static void CleanIfNoPendingFileConflicts(WorkspaceInfo wkInfo)
            {
                string filePath = GetFilePath(wkInfo);

                List<FileConflicts.SerializableFileConflictsPerMount> storedData =
                    FileConflicts.ReadFromFile(filePath);

                if (storedData != null && storedData.Count > 0)
                    return;

                File.Delete(filePath);
            }

            public static void CleanAll(WorkspaceInfo wkInfo)
            {
                string filePath = GetFilePath(wkInfo);

                if (!File.Exists(filePath))
                    return;

                File.Delete(filePath);
            }

            /// <summary>
            /// Being in progress means only that the file exists, even while it is still empty.
            /// </summary>
            public static bool IsInProgress(WorkspaceInfo wkInfo)
            {
                string filePath = GetFilePath(wkInfo);
                return File.Exists(filePath);
            }
        }

        public static class FileConflicts
        {
            /// <summary>
            /// Rebuilds conflicts from disk and keeps the file in step with what the workspace has
            /// loaded. Example: with two stored mounts where one has no loaded items, Filter
            /// removes that mount and returns true; one entry remains and Save rewrites the file
            /// with it. If both mounts were removed, the count is zero and CleanAll deletes the
            /// file, which also ends the progress state.
            /// </summary>
            public static List<FileConflictsPerMount> Load(
                WorkspaceInfo wkInfo,
                IRetrieveRevisionInfos retrieveRevInfos,
                Client.Commands.IWorkspaceTreeHandler wkTreeHandler)
            {
                List<SerializableFileConflictsPerMount> serializableConflicts =
                    FileConflicts.ReadFromFile(GetFilePath(wkInfo));

                List<FileConflictsPerMount> result =
                    Convert.FromSerialization(wkInfo, serializableConflicts, retrieveRevInfos);

                bool hasBeenFiltered = NotLoadedFileConflicts.Filter(
                    wkInfo, result, wkTreeHandler);

                // When nothing was filtered, the file is left exactly as it was read.
                if (!hasBeenFiltered)
                    return result;

                if (result.Count == 0)
                {
                    Progress.CleanAll(wkInfo);
                    return result;
                }

                Save(wkInfo, result);

                return result;
            }

            /// <summary>
            /// An empty list returns without touching the file, unlike SaveToFile, which deletes
            /// the file for empty data.
            /// </summary>
            public static void Save(
                WorkspaceInfo wkInfo, List<FileConflictsPerMount> fileConflicts)
            {
                if (fileConflicts.Count == 0)
                    return;

                List<SerializableFileConflictsPerMount> serialization =
                    Convert.ToSerialize(fileConflicts);

                SaveToFile(serialization, GetFilePath(wkInfo));
            }

            public static void RemoveFileConflict(
                WorkspaceInfo wkInfo, MountPointId mountId, long itemId)
            {
                RemoveFileConflictFromFile(mountId, itemId, GetFilePath(wkInfo));
            }

            /// <summary>
            /// Scanning each entry from its end, removes the first conflict with itemId in every
            /// entry whose mount id string matches. An entry left empty is removed and the scan
            /// goes on to earlier entries; the first matching entry that still has conflicts stops
            /// the scan. The file is rewritten unless the read yields null, and once no entry
            /// remains SaveToFile deletes it.
            /// </summary>
            public static void RemoveFileConflictFromFile(
                MountPointId mountId, long itemId, string filePath)
            {
                // Mounts are compared by the string that MountPointIdParser produces, which is the
                // same form ToSerialize stores.
                string mountIdStr = MountPointIdParser.GetString(mountId);

                List<SerializableFileConflictsPerMount> storedData =
                    ReadFromFile(filePath);

                // ReadFromFile returns an empty list for a missing or blank file, so null can only
                // come from deserializing content that is the JSON literal null.
                if (storedData == null)
                    return;

                for (int i = storedData.Count-1; i >= 0; i--)
                {
                    SerializableFileConflictsPerMount currConflicts = storedData[i];

                    if (mountIdStr != currConflicts.MountId)
                        continue;

                    List<SerializableFileConflict> fileConflicts = currConflicts.FileConflicts;

                    for (int j = fileConflicts.Count - 1; j >= 0; j--)
                    {
                        if (itemId != fileConflicts[j].ItemId)
                            continue;

                        fileConflicts.RemoveAt(j);
                        break;
                    }

                    if (fileConflicts.Count != 0)
                        break;

                    storedData.RemoveAt(i);
                }

                SaveToFile(storedData, filePath);
            }

            /// <summary>
            /// A missing file and zero-length content both give an empty list, which is how the
            /// empty marker written by Progress.Start is read.
            /// </summary>
            public static List<SerializableFileConflictsPerMount> ReadFromFile(
                string filePath)
            {
                if (!File.Exists(filePath))
                    return new List<SerializableFileConflictsPerMount>();

                string fileContent = File.ReadAllText(filePath);

                if (string.IsNullOrEmpty(fileContent))
                    return new List<SerializableFileConflictsPerMount>();

                return JsonConvert.DeserializeObject<List<SerializableFileConflictsPerMount>>(fileContent);
            }

            public static void SaveToFile(
                List<SerializableFileConflictsPerMount> data,
                string filePath)
            {
                // Null or empty data deletes the file instead of writing an empty array, so
                // HasConflicts and IsInProgress both return false afterwards.
                if (data == null || data.Count == 0)
                {
                    if (File.Exists(filePath))
                        File.Delete(filePath);

                    return;
                }

                string jsonContent = JsonConvert.SerializeObject(data, Formatting.Indented);
                File.WriteAllText(filePath, jsonContent);
            }

            public static bool HasConflicts(WorkspaceInfo wkInfo)
            {
                List<SerializableFileConflictsPerMount> storedData =
                    ReadFromFile(GetFilePath(wkInfo));

                return storedData != null && storedData.Count > 0;
            }

            /// <summary>
            /// Newtonsoft serializes these public fields by name, so renaming a field changes the
            /// JSON layout and stops existing files from filling that field.
            /// </summary>
            public class SerializableFileConflict
            {
                public string Path;
                public long ItemId;
                public long ParentItemId;
                public long BaseRevId;
                public long SourceRevId;
                public long DestinationRevId;
            }

            /// <summary>
            /// Holds one entry per mount point; MountId stores the MountPointIdParser string so
            /// that FromSerialization can parse it back.
            /// </summary>
            public class SerializableFileConflictsPerMount
            {
                public string MountId;
                public long[] AncestorCsetIds;
                public long SourceCsetId;
                public long DestinationCsetId;
                public List<SerializableFileConflict> FileConflicts;
            }

            public static class Convert
            {
                /// <summary>
                /// Flattens each conflict to a path and ids: Path, ItemId and ParentItemId come
                /// from the destination side, plus one revision id each for base, source and
                /// destination.
                /// </summary>
                public static List<SerializableFileConflictsPerMount> ToSerialize(
                    List<FileConflictsPerMount> allConflicts)
                {
                    List<SerializableFileConflictsPerMount> result =
                        new List<SerializableFileConflictsPerMount>();

                    foreach (FileConflictsPerMount conflictsPerMount in allConflicts)
                    {
                        SerializableFileConflictsPerMount conflictsPerMountResult =
                             new SerializableFileConflictsPerMount();

                        conflictsPerMountResult.MountId =
                            MountPointIdParser.GetString(conflictsPerMount.MountId);

                        conflictsPerMountResult.AncestorCsetIds = conflictsPerMount.AncestorCsetIds;
                        conflictsPerMountResult.SourceCsetId = conflictsPerMount.SourceCsetId;
                        conflictsPerMountResult.DestinationCsetId = conflictsPerMount.DestinationCsetId;
                        conflictsPerMountResult.FileConflicts = new List<SerializableFileConflict>();

                        result.Add(conflictsPerMountResult);

                        foreach (FileConflict fileConflict in conflictsPerMount.FileConflicts)
                        {
                            SerializableFileConflict serFileConflict = new SerializableFileConflict();
                            serFileConflict.Path = fileConflict.Dst.Path;
                            serFileConflict.ItemId = fileConflict.Dst.RevInfo.ItemId;
                            serFileConflict.ParentItemId = fileConflict.Dst.ParentItemId;
                            serFileConflict.BaseRevId = fileConflict.Base.Id;
                            serFileConflict.SourceRevId = fileConflict.Src.RevInfo.Id;
                            serFileConflict.DestinationRevId = fileConflict.Dst.RevInfo.Id;

                            conflictsPerMountResult.FileConflicts.Add(serFileConflict);
                        }
                    }

                    return result;
                }

                /// <summary>
                /// Restores each mount's conflicts using one batched revision lookup. A conflict
                /// whose base, source or destination revision is missing from the lookup is
                /// skipped. Its mount entry is still added even if it ends up empty, and Filter
                /// later drops such entries.
                /// </summary>
                public static List<FileConflictsPerMount> FromSerialization(
                    WorkspaceInfo wkInfo,
                    List<SerializableFileConflictsPerMount> allConflicts,
                    IRetrieveRevisionInfos retrieveRevInfos)
                {
                    List<FileConflictsPerMount> result = new List<FileConflictsPerMount>();

                    // A null list, which deserializing the JSON literal null yields, gives no
                    // conflicts.
                    if (allConflicts == null)
                        return result;

                    foreach (SerializableFileConflictsPerMount conflictsPerMount in allConflicts)
                    {
                        FileConflictsPerMount conflictsPerMountResult =
                            new FileConflictsPerMount();

                        conflictsPerMountResult.MountId =
                            MountPointIdParser.Parse(conflictsPerMount.MountId);

                        conflictsPerMountResult.AncestorCsetIds = conflictsPerMount.AncestorCsetIds;
                        conflictsPerMountResult.SourceCsetId = conflictsPerMount.SourceCsetId;
                        conflictsPerMountResult.DestinationCsetId = conflictsPerMount.DestinationCsetId;
                        conflictsPerMountResult.FileConflicts = new List<FileConflict>();

                        result.Add(conflictsPerMountResult);

                        Dictionary<long, RevisionInfo> revInfos = ResolveRevisionIds(
                            wkInfo,
                            conflictsPerMountResult.MountId,
                            conflictsPerMount.FileConflicts,
                            retrieveRevInfos);

                        foreach (SerializableFileConflict conflict in conflictsPerMount.FileConflicts)
                        {
                            RevisionInfo baseRevInfo = GetRevisionInfoFromCache(
                                conflict.BaseRevId, revInfos, conflict.Path, "base");

                            RevisionInfo srcRevInfo = GetRevisionInfoFromCache(
                                conflict.SourceRevId, revInfos, conflict.Path, "src");

                            RevisionInfo dstRevInfo = GetRevisionInfoFromCache(
                                conflict.DestinationRevId, revInfos, conflict.Path, "dst");

                            if (baseRevInfo == null || srcRevInfo == null || dstRevInfo == null)
                                continue;

                            // Both sides are rebuilt as Changed diffs against the base revision,
                            // with -1 passed for the two numeric arguments that the file does not
                            // store.
                            DiffChanged src = new DiffChanged(
                                srcRevInfo,
                                -1,
                                conflict.Path,
                                conflict.ParentItemId,
                                Difference.DiffNodeStatus.Changed,
                                baseRevInfo,
                                -1);

                            DiffChanged dst = new DiffChanged(
                                dstRevInfo,
                                -1,
                                conflict.Path,
                                conflict.ParentItemId,
                                Difference.DiffNodeStatus.Changed,
                                baseRevInfo,
                                -1);

                            conflictsPerMountResult.FileConflicts.Add(
                                new FileConflict(src, dst));
                        }
                    }

                    return result;
                }

                /// <summary>
                /// Collects three ids per conflict without removing duplicates, so two conflicts
                /// give six ids even when they share a base revision.
                /// </summary>
                static Dictionary<long, RevisionInfo> ResolveRevisionIds(
                    WorkspaceInfo wkInfo,
                    MountPointId mountId,
                    List<SerializableFileConflict> conflicts,
                    IRetrieveRevisionInfos retrieveRevInfos)
                {
                    List<long> revisionIds = new List<long>();

                    foreach (SerializableFileConflict conflict in conflicts)
                    {
                        revisionIds.Add(conflict.BaseRevId);
                        revisionIds.Add(conflict.SourceRevId);
                        revisionIds.Add(conflict.DestinationRevId);
                    }

                    return retrieveRevInfos.Get(
                        wkInfo, mountId, revisionIds);
                }

                /// <summary>
                /// When the id is absent, logs a warning naming the side (base, src or dst), the
                /// revision id and the path, then returns null. The format arguments are indexed
                /// {0} id, {1} path, {2} side.
                /// </summary>
                static RevisionInfo GetRevisionInfoFromCache(
                    long revId, Dictionary<long, RevisionInfo> cache, string path, string revName)
                {
                    RevisionInfo result;
                    if (cache.TryGetValue(revId, out result))
                        return result;

                    StoreIncomingChanges.mLog.WarnFormat(
                        "The {2} revision revid:{0} was not found. "+
                        "Discarding file conflict for path '{1}'.",
                        revId, path, revName);

                    return null;
                }
            }

            public class RetrieveRevisionInfos : IRetrieveRevisionInfos
            {
                /// <summary>
                /// Looks up the mount in the workspace tree, resolves its repository and asks that
                /// repository's server for the revisions. An unknown mount gives an empty
                /// dictionary, so every conflict of that mount is discarded with a warning. Null
                /// revisions are skipped, and for a repeated Id the last revision wins.
                /// </summary>
                Dictionary<long, RevisionInfo> IRetrieveRevisionInfos.Get(
                    WorkspaceInfo wkInfo,
                    MountPointId mountId,
                    List<long> revisionIds)
                {
                    Client.Commands.IWorkspaceTreeHandler wkTreeHandler =
                        CmConnection.Get().GetWorkspaceTreeHandler();

                    MountPointWithPath mount = wkTreeHandler.GetMountPointFromId(
                        wkInfo, mountId, false);

                    if (mount == null)
                        return new Dictionary<long, RevisionInfo>();

                    RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().
                        GetRepInfo(mount.RepSpec);

                    IItemHandler itemHandler = CmConnection.Get().
                        GetItemHandler(repInfo.Server);

                    List<RevisionInfo> revisions = itemHandler.GetRevisionsInfo(
                        repInfo.Id, revisionIds);

                    Dictionary<long, RevisionInfo> result =
                        new Dictionary<long, RevisionInfo>(revisions.Count);

                    foreach (RevisionInfo rev in revisions)
                    {
                        if (rev == null)
                            continue;

                        result[rev.Id] = rev;
                    }

                    return result;
                }
            }

            public interface IRetrieveRevisionInfos
            {
                Dictionary<long, RevisionInfo> Get(
                    WorkspaceInfo wkInfo,
                    MountPointId mountId,
                    List<long> revisionIds);
            }
        }

        /// <summary>
        /// Both Progress and FileConflicts use this one location, so the progress marker and the
        /// stored conflicts are the same file.
        /// </summary>
        static string GetFilePath(WorkspaceInfo wkInfo)
        {
            return WorkspaceConfigFile.InitWkConfigFile(
                wkInfo, "plastic.incomingchangesprogress");
        }

        /// <summary>
        /// Used by GetRevisionInfoFromCache to warn about discarded conflicts.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("IncomingChanges");
        }
}
