/*
 * Stores, per workspace, the item changes that each pending merge has applied to each mount, in
 * the plastic.mergeschanges file. Each line holds one (merge link, mount id) pair followed by its
 * changes, and each change is a set of type letters, an item id and a source revision id.
 * AddChanges reads every line, folds the new changes into the matching entry (created if absent),
 * and rewrites the whole file. The Clean methods remove entries by mount or by merge and delete
 * the file once it would be empty, so a missing file means there are no recorded changes.
 */
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;
using Codice.LogWrapper;

namespace Codice.CM.WorkspaceServer.DataStore
{
    namespace Merge
    {
        public static class MergesChangesDataStore
        {
            /// <summary>
            /// Null or empty input returns without reading or writing the file.
            /// </summary>
            public static void AddChanges(WorkspaceInfo wkInfo, MountPointId mountId,
                PendingMergeLink merge, IList<MergeChange> mergeChanges)
            {
                if (mergeChanges == null || mergeChanges.Count == 0)
                    return;

                IList<MergeChangesInfo> mergesChanges = ReadMergeChangesInfoList(wkInfo);

                // The entry returned may be newly created. In that case it has already been
                // appended to mergesChanges, so the write below includes it.
                MergeChangesInfo mergeChangeInfo = GetMergeChangesInfo(mergesChanges, mountId, merge);
                UpdateMergeChanges(mergeChangeInfo, mergeChanges);

                WriteMergeChangesInfoList(wkInfo, mergesChanges);
            }

            /// <summary>
            /// Drops every entry of the mount. The finally block logs the elapsed milliseconds on
            /// every path, including the early return when the file does not exist.
            /// </summary>
            public static void CleanMount(
                WorkspaceInfo wkInfo, MountPointId mountId)
            {
                string filePath = GetMergesChangesFile(wkInfo);

                long ts = System.Environment.TickCount;
                try
                {
                    if (!File.Exists(filePath))
                        return;

                    IList<MergeChangesInfo> mergesChanges = ReadMergesChanges(filePath);
                    RemoveMountMerges(mergesChanges, mountId);
                    // An emptied list deletes the file rather than writing an empty one.
                    if (mergesChanges.Count == 0)
                    {
                        File.Delete(filePath);
                        return;
                    }

                    WriteMergesChanges(filePath, mergesChanges);
                }
                finally
                {
                    mLog.DebugFormat("Clean merges changes for mount {0} {1} ms",
                        MountPointIdParser.GetString(mountId),
                        System.Environment.TickCount - ts);
                }
            }

            /// <summary>
            /// Deletes the changes file when it exists. The duration is logged whether or not
            /// anything was deleted.
            /// </summary>
            public static void CleanAll(WorkspaceInfo wkInfo)
            {
                string filePath = GetMergesChangesFile(wkInfo);

                long ts = System.Environment.TickCount;
                try
                {
                    if (!File.Exists(filePath))
                        return;

                    File.Delete(filePath);
                }
                finally
                {
                    mLog.DebugFormat("Clean merges changes {0} ms",
                        System.Environment.TickCount - ts);
                }
            }

            /// <summary>
            /// Returns a new empty list when the file is missing, so callers can always add to the
            /// result.
            /// </summary>
            public static List<MergeChangesInfo> ReadMergeChangesInfoList(WorkspaceInfo wkInfo)
            {
                string filePath = GetMergesChangesFile(wkInfo);

                if (!File.Exists(filePath))
                    return new List<MergeChangesInfo>();

                long ts = System.Environment.TickCount;
                try
                {
                    return ReadMergesChanges(filePath);
                }
                finally
                {
                    mLog.DebugFormat("Read merges changes file {0} ms",
                        System.Environment.TickCount - ts);
                }
            }

            /// <summary>
            /// Overwrites the file with exactly the given entries. A null list leaves an empty
            /// file.
            /// </summary>
            public static void WriteMergeChangesInfoList(WorkspaceInfo wkInfo, IList<MergeChangesInfo> mergesChanges)
            {
                string filePath = GetMergesChangesFile(wkInfo);

                long ts = System.Environment.TickCount;
                try
                {
                    WriteMergesChanges(filePath, mergesChanges);
                }
                finally
                {
                    mLog.DebugFormat("Save merges changes {0} ms",
                        System.Environment.TickCount - ts);
                }
            }

            public static string GetMergesChangesFile(WorkspaceInfo wkInfo)
            {
                string filePath = WorkspaceConfigFile.InitWkConfigFile(
                    wkInfo, "plastic.mergeschanges");
                return filePath;
            }

            /// <summary>
            /// Removes only the entries whose mount id is a key in the dictionary and whose merge
            /// link is in that key's list. An empty dictionary returns before any file access.
            /// </summary>
            internal static void CleanMerges(WorkspaceInfo wkInfo,
                Dictionary<MountPointId, List<PendingMergeLink>> merges)
            {
                if (merges.Count == 0)
                    return;

                string filePath = GetMergesChangesFile(wkInfo);

                long ts = System.Environment.TickCount;
                try
                {
                    if (!File.Exists(filePath))
                        return;

                    IList<MergeChangesInfo> mergesChanges = ReadMergesChanges(filePath);
                    RemoveMerges(mergesChanges, merges);
                    if (mergesChanges.Count == 0)
                    {
                        File.Delete(filePath);
                        return;
                    }

                    WriteMergesChanges(filePath, mergesChanges);
                }
                finally
                {
                    mLog.DebugFormat("Clean merge changes {0} ms",
                        System.Environment.TickCount - ts);
                }
            }

            static List<MergeChangesInfo> ReadMergesChanges(
                string mergesChangesFile)
            {
                // FileShare.Read lets other readers open the file concurrently. The stream is
                // closed in finally even if parsing throws.
                FileStream file = new FileStream(mergesChangesFile,
                    FileMode.Open, FileAccess.Read, FileShare.Read);

                try
                {
                    return ReadMergesChanges(file);
                }
                finally
                {
                    file.Close();
                }
            }

            static void WriteMergesChanges(
                string mergesChangesFile,
                IList<MergeChangesInfo> mergesChanges)
            {
                // The false argument truncates the file, so the written lines fully replace the
                // previous content.
                StreamWriter sw = new StreamWriter(mergesChangesFile, false);

                try
                {
                    WriteMergesChanges(sw, mergesChanges);
                }
                finally
                {
                    sw.Close();
                }
            }

            static void WriteMergesChanges(
                StreamWriter sw, IList<MergeChangesInfo> mergesChanges)
            {
                if (mergesChanges == null)
                    return;

                foreach(MergeChangesInfo mergeChanges in mergesChanges)
                {
                    WriteMergeChanges(sw, mergeChanges);
                }
            }

            /// <summary>
            /// One entry becomes one line, for example a merge with base 10 and source 15 gives
            /// "&lt;type&gt; from 10 to 15 (mount:&lt;id&gt;): &lt;changes&gt;". ParseLine reads
            /// the parts back in this same order.
            /// </summary>
            static void WriteMergeChanges(StreamWriter sw, MergeChangesInfo mergeChanges)
            {
                WritePendingMergeLink(sw, mergeChanges.Merge);
                WriteMountPoint(sw, mergeChanges.MountId);
                WriteChanges(sw, mergeChanges);
            }

            static void WriteMountPoint(StreamWriter sw, MountPointId mounId)
            {
                sw.Write(START_MOUNT_KEY);
                sw.Write(MountPointIdParser.GetString(mounId));
                sw.Write(END_MOUNT_KEY);
            }

            /// <summary>
            /// A base changeset of -1 is left out, so "from 15" is written instead of "from 10 to
            /// 15". FillPendingMergeLink maps a missing " to " back to -1.
            /// </summary>
            static void WritePendingMergeLink(StreamWriter sw, PendingMergeLink mergeLink)
            {
                sw.Write(MergeTypeParser.Compose(mergeLink.MergeType));
                sw.Write(FROM_KEY);
                if (mergeLink.BaseChangesetId != -1)
                {
                    sw.Write(mergeLink.BaseChangesetId);
                    sw.Write(TO_KEY);
                }

                sw.Write(mergeLink.SourceChangesetId);
            }

            /// <summary>
            /// The separator goes before every change except the first, so a change with type
            /// Copied|Moved, item X and revision 42, followed by another change, gives "CM:X:42,
            /// ...". The newline ends the record even when it holds no changes.
            /// </summary>
            static void WriteChanges(StreamWriter sw, MergeChangesInfo mergeChanges)
            {
                bool isFirstChange = false;
                foreach (MergeChange change in mergeChanges.MergeChanges.Values)
                {
                    if (isFirstChange)
                        sw.Write(CHANGES_SEP_KEY);

                    sw.Write(GetMergeChangePrefix(change.Type));

                    sw.Write(CHANGE_FIELD_SEP_KEY);
                    sw.Write(change.Item);

                    sw.Write(CHANGE_FIELD_SEP_KEY);
                    sw.Write(change.SourceRevisionId);

                    isFirstChange = true;
                }

                sw.WriteLine();
            }

            static List<MergeChangesInfo> ReadMergesChanges(FileStream file)
            {
                // Blank lines are skipped. Every other line must parse, and a malformed one stops
                // the read with an exception.
                StreamReader reader = new StreamReader(file);

                List<MergeChangesInfo> result = new List<MergeChangesInfo>();
                string line;
                while((line = reader.ReadLine()) != null) 
                {
                    if (line == string.Empty)
                        continue;

                    result.Add(ParseLine(line));
                }

                return result;
            }

            static MergeChangesInfo ParseLine(string line)
            {
                MergeChangesInfo result = new MergeChangesInfo();

                // A line without " (mount:" gives index -1, which makes Substring throw. The "
                // (mount:" and "): " markers are required.
                int startMountIndex = line.IndexOf(START_MOUNT_KEY);
                FillPendingMergeLink(result, line.Substring(0, startMountIndex));
                startMountIndex += START_MOUNT_KEY.Length;

                // The end marker is searched for only after the start marker, so the mount id is
                // the text between " (mount:" and "): ".
                int endMountIndex = line.IndexOf(END_MOUNT_KEY, startMountIndex);
                FillMountPoint(result, line.Substring(startMountIndex, endMountIndex - startMountIndex));

                endMountIndex += END_MOUNT_KEY.Length;
                // Everything after "): " is the change list, which is empty for a record written
                // with no changes.
                FillChanges(result, line.Substring(endMountIndex));

                return result;
            }

            static void FillMountPoint(MergeChangesInfo mergeChanges, string line)
            {
                mergeChanges.MountId = MountPointIdParser.Parse(line);
            }

            /// <summary>
            /// For a line ending in " from 10 to 15", the text before " from " is the merge type,
            /// 10 is the base and 15 is the source. For " from 15", the base stays -1.
            /// </summary>
            static void FillPendingMergeLink(MergeChangesInfo mergeChanges, string line)
            {
                int fromIndex = line.IndexOf(FROM_KEY);

                MergeType mergeType = MergeTypeParser.Parse(
                    line.Substring(0, fromIndex));

                fromIndex += FROM_KEY.Length;

                long baseChangesetId = -1;
                int toIndex = line.IndexOf(TO_KEY, fromIndex);
                if (toIndex > -1)
                {
                    string baseChangesetIdString = line.Substring(
                        fromIndex, toIndex - fromIndex);

                    // long.Parse throws on a non-numeric base, which aborts reading the whole
                    // file.
                    baseChangesetId = long.Parse(baseChangesetIdString);

                    fromIndex = toIndex + TO_KEY.Length;
                }

                string sourceChangesetIdString = line.Substring(fromIndex);
                long sourceChangesetId = long.Parse(sourceChangesetIdString);
                fromIndex += sourceChangesetIdString.Length;

                mergeChanges.Merge = new PendingMergeLink(
                    baseChangesetId, sourceChangesetId, mergeType);
            }

            /// <summary>
            /// Empty segments are dropped, so an empty change list adds nothing.
            /// </summary>
            static void FillChanges(MergeChangesInfo mergeChanges, string line)
            {
                string[] changesKeyValue = line.Split(new string[] { CHANGES_SEP_KEY },
                    System.StringSplitOptions.RemoveEmptyEntries);

                foreach (string changeKeyValue in changesKeyValue)
                {
                    // Each change must have three ':'-separated fields: type letters, item id and
                    // revision id.
                    string[] fields = changeKeyValue.Split(
                        CHANGE_FIELD_SEP_KEY, System.StringSplitOptions.None);

                    object itemId = MergeItemIdParser.Parse(fields[1]);
                    long revId = System.Convert.ToInt64(fields[2]);
                    MergeChangeType type = GetMergeChangeType(fields[0]);

                    // Dictionary.Add throws if the same item id appears twice in one line. Each
                    // item is therefore stored at most once per entry.
                    mergeChanges.MergeChanges.Add(itemId, new MergeChange(itemId, revId, type));
                }
            }

            /// <summary>
            /// Walks backwards so RemoveAt does not skip entries, and removes all entries of the
            /// mount.
            /// </summary>
            static void RemoveMountMerges(IList<MergeChangesInfo> mergesChanges, MountPointId mountId)
            {
                for (int i = mergesChanges.Count - 1; i >= 0; --i)
                {
                    if (!mergesChanges[i].MountId.Equals(mountId))
                        continue;

                    mergesChanges.RemoveAt(i);
                }
            }

            static void RemoveMerges(
                IList<MergeChangesInfo> mergeChanges,
                Dictionary<MountPointId, List<PendingMergeLink>> merges)
            {
                for (int i = mergeChanges.Count - 1; i >= 0; i--)
                {
                    List<PendingMergeLink> localMerges;
                    if (!merges.TryGetValue(mergeChanges[i].MountId, out localMerges))
                        continue;

                    if (!localMerges.Contains(mergeChanges[i].Merge))
                        continue;

                    mergeChanges.RemoveAt(i);
                }
            }

            /// <summary>
            /// Finds the entry for this exact mount id and merge link. If none exists, it creates
            /// one, appends it to the caller's list and returns it.
            /// </summary>
            static MergeChangesInfo GetMergeChangesInfo(
                IList<MergeChangesInfo> mergesChanges,
                MountPointId mountId, PendingMergeLink merge)
            {
                foreach(MergeChangesInfo mergeChangesInfo in mergesChanges)
                {
                    if (!mountId.Equals(mergeChangesInfo.MountId))
                        continue;

                    if (merge.Equals(mergeChangesInfo.Merge))
                        return mergeChangesInfo;
                }

                MergeChangesInfo result = new MergeChangesInfo();
                result.MountId = mountId;
                result.Merge = merge;
                mergesChanges.Add(result);
                return result;
            }

            /// <summary>
            /// Changes for items not yet stored are added as they are. Changes for known items are
            /// combined with the stored one by UpdateChange.
            /// </summary>
            static void UpdateMergeChanges(
                MergeChangesInfo mergeChangesInfo,
                IList<MergeChange> mergeChanges)
            {
                foreach (MergeChange change in mergeChanges)
                {
                    MergeChange storedChange;
                    if (mergeChangesInfo.MergeChanges.TryGetValue(change.Item, out storedChange))
                    {
                        UpdateChange(storedChange, change, mergeChangesInfo.MergeChanges);
                        continue;
                    }

                    mergeChangesInfo.MergeChanges.Add(change.Item, change);
                }
            }

            /// <summary>
            /// Folds a new change into the stored one for the same item. A deletion replaces the
            /// stored change unless ContainsAny reports that the stored type already covers it. A
            /// stored deletion is replaced by any non-deleting change. Otherwise the type flags are
            /// usually unioned, for example Merged then Moved gives Merged|Moved, written as "IM".
            /// </summary>
            static void UpdateChange(MergeChange storedChange, MergeChange change,
                IDictionary<object, MergeChange> mergeChanges)
            {
                if (MergeChangeTypesOperator.ContainsAny(
                    change.Type, MergeChangeType.Deleted))
                {
                    if (MergeChangeTypesOperator.ContainsAny(
                        storedChange.Type, change.Type))
                        return;

                    mergeChanges[change.Item] = change;

                    return;
                }

                if (MergeChangeTypesOperator.ContainsAny(
                    storedChange.Type, MergeChangeType.Deleted))
                {
                    mergeChanges[change.Item] = change;
                    return;
                }

                // For a copy or replace, the new change takes over the entry. It keeps the stored
                // type when that includes Copied, and otherwise takes the union of the stored and
                // new types.
                if (MergeChangeTypesOperator.ContainsAny(
                    change.Type, MergeChangeType.Copied | MergeChangeType.Replaced))
                {
                    change.Type = MergeChangeTypesOperator.ContainsAny(
                        storedChange.Type, MergeChangeType.Copied) ?
                        storedChange.Type : storedChange.Type | change.Type;

                    mergeChanges[change.Item] = change;
                }

                // The stored change is widened only when ContainsAny reports that its type does
                // not already include the new type.
                if (MergeChangeTypesOperator.ContainsAny(storedChange.Type, change.Type))
                {
                    return;
                }

                storedChange.Type = storedChange.Type | change.Type;
            }

            /// <summary>
            /// Combines one flag per letter, so "CM" gives Copied|Moved, and an empty string gives
            /// None. Any other letter throws NotSupportedException.
            /// </summary>
            static MergeChangeType GetMergeChangeType(string types)
            {
                MergeChangeType result = MergeChangeType.None;

                foreach(char type in types)
                {
                    result |= GetMergeChangeType(type);
                }

                return result;
            }

            static MergeChangeType GetMergeChangeType(char type)
            {
                switch (type)
                {
                    case COPIED_CHANGE_PREFIX:
                        return MergeChangeType.Copied;
                    case REPLACED_CHANGE_PREFIX:
                        return MergeChangeType.Replaced;
                    case MERGED_CHANGE_PREFIX:
                        return MergeChangeType.Merged;
                    case MOVED_CHANGE_PREFIX:
                        return MergeChangeType.Moved;
                    case DELETED_CHANGE_PREFIX:
                        return MergeChangeType.Deleted;
                    case ADDED_CHANGE_PREFIX:
                        return MergeChangeType.Added;
                }

                throw new System.NotSupportedException(
                    string.Format("The merges changes info is corrupted. Not supported change: {0}.", type));
            }

            /// <summary>
            /// Emits letters in the fixed order C, R, I, M, D, A for each flag fully set, so None
            /// produces an empty string, which GetMergeChangeType reads back as None.
            /// </summary>
            static string GetMergeChangePrefix(MergeChangeType mergeChangesTypes)
            {
                string result = string.Empty;

                if (IsChangeTypeSet(mergeChangesTypes, MergeChangeType.Copied))
                    result += COPIED_CHANGE_PREFIX;

                if (IsChangeTypeSet(mergeChangesTypes, MergeChangeType.Replaced))
                    result += REPLACED_CHANGE_PREFIX;

                if (IsChangeTypeSet(mergeChangesTypes, MergeChangeType.Merged))
                    result += MERGED_CHANGE_PREFIX;

                if (IsChangeTypeSet(mergeChangesTypes, MergeChangeType.Moved))
                    result += MOVED_CHANGE_PREFIX;

                if (IsChangeTypeSet(mergeChangesTypes, MergeChangeType.Deleted))
                    result += DELETED_CHANGE_PREFIX;

                if (IsChangeTypeSet(mergeChangesTypes, MergeChangeType.Added))
                    result += ADDED_CHANGE_PREFIX;

                return result;
            }

            static bool IsChangeTypeSet(MergeChangeType changes, MergeChangeType change)
            {
                return (changes & change) == change;
            }

            /// <summary>
            /// Markers of the line format. The mount and change separators must not appear inside
            /// the merge type, mount id or item id text, or ParseLine and FillChanges will split in
            /// the wrong place.
            /// </summary>
            const string FROM_KEY = " from ";
            const string TO_KEY = " to ";
            const string START_MOUNT_KEY = " (mount:";
            const string END_MOUNT_KEY = "): ";
            const string CHANGES_SEP_KEY = ", ";
            const char CHANGE_FIELD_SEP_KEY = ':';

            /// <summary>
            /// One letter per MergeChangeType flag. The writer and the reader both use these same
            /// constants.
            /// </summary>
            const char COPIED_CHANGE_PREFIX = 'C';
            const char REPLACED_CHANGE_PREFIX = 'R';
            const char MERGED_CHANGE_PREFIX = 'I';
            const char MOVED_CHANGE_PREFIX = 'M';
            const char DELETED_CHANGE_PREFIX = 'D';
            const char ADDED_CHANGE_PREFIX = 'A';

            static readonly ILog mLog = LogManager.GetLogger("MergesChangesDataStore");
        }

        /// <summary>
        /// In-memory form of one line: the mount, the pending merge link and the changes keyed by
        /// item id.
        /// </summary>
        public class MergeChangesInfo
        {
            public MountPointId MountId;
            public PendingMergeLink Merge;
            public IDictionary<object, MergeChange> MergeChanges =
                new Dictionary<object, MergeChange>();
        }
    }
}
