/*
 * Keeps a per-workspace record of merges in progress in the plastic.mergeprogress file, one record
 * per mount point. Each record holds the pending merge link plus the directory conflict codes,
 * difference item ids and file conflict item ids seen so far. Every public operation reads the
 * whole file, changes the list in memory, and then either rewrites the whole file or deletes it
 * when no records remain. A missing file therefore means that no merge is in progress. Reading,
 * saving and deleting each log how many milliseconds they took.
 */
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;
using Codice.LogWrapper;
using Codice.Client.Commands.Merge;

namespace Codice.CM.WorkspaceServer.DataStore
{
    namespace Merge
    {
        internal static class MergeProgressDataStore
        {
            /// <summary>
            /// Line prefixes in the progress file. A Target line opens a new record, and the other
            /// three prefixes add one entry each to the record opened most recently.
            /// </summary>
            private const string MOUNT_POINT = "Target: ";
            private const string DIRECTORY_CONFLICT = "Directory conflict: ";
            private const string DIFFERENCE = "Difference: ";
            private const string FILE_CONFLICT = "File conflict: ";

            /// <summary>
            /// Reads the whole file on every call and returns the first record whose mount equals
            /// the given one, or null when there is none or the file is missing.
            /// </summary>
            internal static MergeProgressInfo ReadMergeProgress(
                WorkspaceInfo wkInfo, MountPoint mount)
            {
                List<MergeProgressInfo> allProgress = ReadAllMergeProgress(wkInfo);
                return GetMergeProgress(allProgress, mount);
            }

            /// <summary>
            /// Read-modify-write: the record for progress.Mount is replaced (or appended), and then
            /// the complete list is written back.
            /// </summary>
            internal static void SaveMergeProgress(
                WorkspaceInfo wkInfo, MergeProgressInfo progress)
            {
                List<MergeProgressInfo> allProgress = ReadAllMergeProgress(wkInfo);
                UpdateMergeProgress(allProgress, progress);
                Save(wkInfo, allProgress);
            }

            /// <summary>
            /// Removes every record for the mount. An emptied list deletes the file instead of
            /// leaving an empty one behind.
            /// </summary>
            internal static void CleanMount(
                WorkspaceInfo wkInfo, MountPoint mount)
            {
                List<MergeProgressInfo> allProgress = ReadAllMergeProgress(wkInfo);
                CleanMountMergeProgress(allProgress, mount);
                if (allProgress.Count != 0)
                {
                    Save(wkInfo, allProgress);
                    return;
                }

                CleanAll(wkInfo);
            }

            /// <summary>
            /// Removes only the records whose mount id and merge link both appear in the
            /// dictionary, and deletes the file if nothing is left.
            /// </summary>
            internal static void CleanMerges(WorkspaceInfo wkInfo,
                Dictionary<MountPointId, List<PendingMergeLink>> merges)
            {
                // An empty dictionary returns before any file access, so the file is not even
                // read.
                if (merges.Count == 0)
                    return;

                List<MergeProgressInfo> allProgress = ReadAllMergeProgress(wkInfo);
                CleanMergeProgress(allProgress, merges);
                if (allProgress.Count != 0)
                {
                    Save(wkInfo, allProgress);
                    return;
                }

                CleanAll(wkInfo);
            }

            /// <summary>
            /// Deletes the progress file outright. File.Delete does not throw when the file is
            /// already absent.
            /// </summary>
            internal static void CleanAll(WorkspaceInfo wkInfo)
            {
                string filePath = WorkspaceConfigFile.InitWkConfigFile(
                    wkInfo, "plastic.mergeprogress");

                // TickCount is in milliseconds. The difference logged in the finally block is
                // recorded even when the delete throws.
                long ts = System.Environment.TickCount;
                try
                {
                    File.Delete(filePath);
                }
                finally
                {
                    mLog.DebugFormat("CleanProgressMergesFile {0} ms",
                        System.Environment.TickCount - ts);
                }
            }

            /// <summary>
            /// Builds a mount-to-link map from every record. Records lacking a mount or a link are
            /// skipped, and a later record for an equal mount overwrites an earlier one.
            /// </summary>
            internal static IDictionary<MountPoint, PendingMergeLink> GetInProgressMergeLinks(WorkspaceInfo wkInfo)
            {
                List<MergeProgressInfo> allProgress = ReadAllMergeProgress(wkInfo);
                if (allProgress == null)
                    return null;

                Dictionary<MountPoint, PendingMergeLink> result = new Dictionary<MountPoint, PendingMergeLink>();
                foreach (MergeProgressInfo progress in allProgress)
                {
                    if (progress.Mount == null || progress.MergeLink == null)
                        continue;

                    result[progress.Mount] = progress.MergeLink;
                }

                return result;
            }

            /// <summary>
            /// Same lookup as ReadMergeProgress, but yields just the link, or null when no record
            /// matches.
            /// </summary>
            internal static PendingMergeLink GetInProgressMergeLink(
                WorkspaceInfo wkInfo, MountPoint mount)
            {
                List<MergeProgressInfo> allProgress = ReadAllMergeProgress(wkInfo);
                MergeProgressInfo progress = GetMergeProgress(allProgress, mount);
                if (progress == null)
                    return null;

                return progress.MergeLink;
            }

            /// <summary>
            /// Rewrites the file from scratch with every record in list order. The false argument
            /// truncates instead of appending.
            /// </summary>
            private static void Save(
                WorkspaceInfo wkInfo, List<MergeProgressInfo> allProgress)
            {
                string filePath = WorkspaceConfigFile.InitWkConfigFile(
                    wkInfo, "plastic.mergeprogress");

                long ts = System.Environment.TickCount;
                StreamWriter sw = new StreamWriter(filePath, false);
                try
                {
                    foreach (MergeProgressInfo progress in allProgress) {
                        WriteMergeProgressInfo(sw, progress);
                    }
               }
                finally
                {
                    // Closing in finally releases the file even if writing a record throws.
                    // Records already written stay on disk in that case.
                    sw.Close();
                    mLog.DebugFormat("SaveMergeProgressItemIdsCheckin {0} ms",
                        System.Environment.TickCount - ts);
                }
            }

            /// <summary>
            /// Writes one record: the Target line first, then directory conflicts, differences and
            /// file conflicts. Read accepts the entry lines in any order after the Target line.
            /// </summary>
            private static void WriteMergeProgressInfo(StreamWriter sw, MergeProgressInfo progress)
            {
                sw.WriteLine(GetTargetLine(progress));

                foreach(string conflict in progress.DirectoryConflictCodes)
                {
                    sw.WriteLine(string.Format("{0}{1}",
                        DIRECTORY_CONFLICT, conflict));
                }

                foreach (object itemId in progress.DiffItemIds)
                {
                    sw.WriteLine(string.Format("{0}{1}",
                        DIFFERENCE, itemId.ToString()));
                }

                foreach (object itemId in progress.FileConflictItemIds)
                {
                    sw.WriteLine(string.Format("{0}{1}",
                        FILE_CONFLICT, itemId.ToString()));
                }
            }

            /// <summary>
            /// The link parser works on lists, so the single link is wrapped in a one-element list.
            /// GetMergeProgressInfo accepts a Target line only when parsing yields exactly one
            /// link.
            /// </summary>
            static string GetTargetLine(MergeProgressInfo progress)
            {
                List<PendingMergeLink> links = new List<PendingMergeLink>(1);
                links.Add(progress.MergeLink);
                return MOUNT_POINT + PendingMergeLinkParser.GetString(progress.Mount, links);
            }

            /// <summary>
            /// A missing file gives an empty list rather than null, so callers can iterate and
            /// count without checks.
            /// </summary>
            private static List<MergeProgressInfo> ReadAllMergeProgress(
                WorkspaceInfo wkInfo)
            {
                string filePath = WorkspaceConfigFile.InitWkConfigFile(
                    wkInfo, "plastic.mergeprogress");

                if (!File.Exists(filePath))
                {
                    return new List<MergeProgressInfo>();
                }

                long ts = System.Environment.TickCount;
                // FileShare.Read lets other readers open the file at the same time.
                FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                try
                {
                    return Read(file);
                }
                finally
                {
                    file.Close();
                    mLog.DebugFormat("ReadMergeProgressItemIdsCheckin {0} ms",
                        System.Environment.TickCount - ts);
                }
            }

            /// <summary>
            /// Parses lines sequentially, with mergeProgress as the record being filled. A record
            /// is added to the result only when the next Target line starts or the input ends.
            /// </summary>
            private static List<MergeProgressInfo> Read(Stream stream)
            {
                StreamReader reader = new StreamReader(stream);
                List<MergeProgressInfo> parsedLines = new List<MergeProgressInfo>();
                MergeProgressInfo mergeProgress = null;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // A new Target line first commits the record in progress, so no record is lost
                    // between two targets.
                    if (line.StartsWith(MOUNT_POINT))
                    {
                        if (mergeProgress != null)
                        {
                            parsedLines.Add(mergeProgress);
                        }

                        // Becomes null when the Target line does not parse to exactly one link.
                        // Its entry lines are then dropped by the check below until the next
                        // Target line.
                        mergeProgress = GetMergeProgressInfo(line);
                        continue;
                    }

                    // Lines before the first Target line, or after an unparseable one, are
                    // ignored. Lines with none of the known prefixes fall through the checks below
                    // and are ignored as well.
                    if (mergeProgress == null)
                    {
                        continue;
                    }

                    if (line.StartsWith(DIFFERENCE))
                    {
                        mergeProgress.DiffItemIds.Add(ParseDifference(line));
                        continue;
                    }

                    if (line.StartsWith(FILE_CONFLICT))
                    {
                        mergeProgress.FileConflictItemIds.Add(ParseFileConflict(line));
                        continue;
                    }

                    if (line.StartsWith(DIRECTORY_CONFLICT))
                    {
                        mergeProgress.DirectoryConflictCodes.Add(ParseDirectoryConflict(line));
                        continue;
                    }
                }

                // Flushes the last record, which no following Target line committed.
                if (mergeProgress != null)
                {
                    parsedLines.Add(mergeProgress);
                }

                return parsedLines;
            }

            /// <summary>
            /// Strips the "Target: " prefix. The parser fills Mount through the out argument and
            /// returns the links, and anything but exactly one link makes the whole record null.
            /// </summary>
            private static MergeProgressInfo GetMergeProgressInfo(string line)
            {
                line = line.Substring(MOUNT_POINT.Length);
                MergeProgressInfo mergeProgress = new MergeProgressInfo();
                IList<PendingMergeLink> links = PendingMergeLinkParser.Parse(line, out mergeProgress.Mount);
                if (links == null ||
                    links.Count != 1)
                    return null;

                mergeProgress.MergeLink = links[0];
                return mergeProgress;
            }

            /// <summary>
            /// Differences and file conflicts hold item ids parsed by MergeItemIdParser, mirroring
            /// the ToString written by Save. Directory conflicts are kept as raw text.
            /// </summary>
            private static object ParseDifference(string line)
            {
                string objectIdAndMountPointString = line.Substring(DIFFERENCE.Length);
                return MergeItemIdParser.Parse(objectIdAndMountPointString);
            }

            private static object ParseFileConflict(string line)
            {
                string objectIdAndMountPointString = line.Substring(FILE_CONFLICT.Length);
                return MergeItemIdParser.Parse(objectIdAndMountPointString);
            }

            private static string ParseDirectoryConflict(string line)
            {
                return line.Substring(DIRECTORY_CONFLICT.Length);
            }

            /// <summary>
            /// Linear search returning the first record whose non-null Mount equals the argument,
            /// or null.
            /// </summary>
            static MergeProgressInfo GetMergeProgress(
                List<MergeProgressInfo> allProgress, MountPoint mount)
            {
                foreach (MergeProgressInfo progress in allProgress)
                {
                    if (progress.Mount == null)
                        continue;

                    if (!progress.Mount.Equals(mount))
                        continue;

                    return progress;
                }

                return null;
            }

            /// <summary>
            /// Replacing in place keeps the record order stable. When no record has this mount, the
            /// new one is appended, so saving through here keeps at most one record per mount.
            /// </summary>
            static void UpdateMergeProgress(List<MergeProgressInfo> allProgress, MergeProgressInfo progress)
            {
                for (int i = 0; i < allProgress.Count; i++)
                {
                    MergeProgressInfo currentProgress = allProgress[i];
                    if (currentProgress.Mount == null)
                        continue;

                    if (!currentProgress.Mount.Equals(progress.Mount))
                        continue;

                    // A mount with a record already present may only be updated with the same
                    // merge link. A different link fails the assertion before the list is touched.
                    CheckSameMergeLink(currentProgress.MergeLink, progress.MergeLink);
                    allProgress[i] = progress;
                    return;
                }

                allProgress.Add(progress);
            }

            static void CheckSameMergeLink(PendingMergeLink currentLink, PendingMergeLink newLink)
            {
                CmAssert.AssertTrue(
                    currentLink.Equals(newLink),
                    "Cannot start a new merge with a in-progress one.");
            }

            /// <summary>
            /// Walks backwards so that RemoveAt never shifts an entry that has not been visited
            /// yet. Every matching record is removed, not just the first.
            /// </summary>
            static void CleanMountMergeProgress(List<MergeProgressInfo> allProgress, MountPoint mount)
            {
                for (int i = allProgress.Count - 1; i >= 0; --i)
                {
                    MergeProgressInfo progress = allProgress[i];
                    if (progress.Mount == null)
                        continue;

                    if (!progress.Mount.Equals(mount))
                        continue;

                    allProgress.RemoveAt(i);
                }
            }

            /// <summary>
            /// Matches on Mount.Id against the dictionary keys and on the link with List.Contains.
            /// Both must match for a record to be removed.
            /// </summary>
            static void CleanMergeProgress(List<MergeProgressInfo> allProgress,
                Dictionary<MountPointId, List<PendingMergeLink>> merges)
            {
                for (int i = allProgress.Count - 1; i >= 0; i--)
                {
                    MergeProgressInfo progressInfo = allProgress[i];
                    if (progressInfo.Mount == null)
                        continue;

                    List<PendingMergeLink> localMerges;
                    if (!merges.TryGetValue(progressInfo.Mount.Id, out localMerges))
                        continue;

                    if (!localMerges.Contains(progressInfo.MergeLink))
                        continue;

                    allProgress.RemoveAt(i);
                }
            }

            static readonly ILog mLog = LogManager.GetLogger("MergeProgressDataStore");
        }
    }
}
