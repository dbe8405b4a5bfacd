/*
 * Stores the merges pending checkin for a workspace in its plastic.merges config file, one text
 * line per mount, written and read through PendingMergeLinkParser. Every public change reads the
 * whole file into a MergesToCheckinData, edits it and writes it all back, or deletes the file when
 * no mount remains. Reads, writes and deletes log how long they took.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;

using Codice.LogWrapper;

namespace Codice.CM.WorkspaceServer.DataStore.Merge
{
    public static class MergesToCheckinDataStore
    {
        public static void AddMerge(
            WorkspaceInfo wkInfo,
            MountPoint mount,
            PendingMergeLink merge)
        {
            MergesToCheckinData data = ReadMergesToCheckin(wkInfo);
            data.AddMerge(mount, merge);
            SaveMergesToCheckin(wkInfo, data);
        }

        public static void CleanMount(
            WorkspaceInfo wkInfo, MountPoint mount)
        {
            MergesToCheckinData data = ReadMergesToCheckin(wkInfo);
            data.RemoveMountMerges(mount);

            // Once no mount remains, the file is deleted rather than saved empty.
            if (data.GetMountPoints().Count == 0)
            {
                CleanAll(wkInfo);
            } else
            {
                SaveMergesToCheckin(wkInfo, data);
            }
        }

        public static void CleanMerges(
            WorkspaceInfo wkInfo,
            Dictionary<MountPointId, List<PendingMergeLink>> mergesToClean)
        {
            // An empty request skips both the read and the write.
            if (mergesToClean.Count == 0)
                return;

            MergesToCheckinData data = ReadMergesToCheckin(wkInfo);
            data.RemoveMerges(mergesToClean);

            // Mounts whose lists RemoveMerges emptied still count here, so the file is rewritten,
            // and Save then writes no line for them.
            if (data.GetMountPoints().Count == 0)
            {
                CleanAll(wkInfo);
            }
            else
            {
                SaveMergesToCheckin(wkInfo, data);
            }
        }


        /// <summary>
        /// File.Delete does not throw when the file is missing, and the elapsed time is logged even
        /// when the delete fails.
        /// </summary>
        public static void CleanAll(WorkspaceInfo wkInfo)
        {
            string filePath = WorkspaceConfigFile.InitWkConfigFile(
                wkInfo, "plastic.merges");

            int tStart = Environment.TickCount;

            try
            {
                File.Delete(filePath);
            }
            finally
            {
                mLog.DebugFormat("CleanMergesToCheckin {0} ms",
                    Environment.TickCount - tStart);
            }
        }

        /// <summary>
        /// Returns null when the mount has no entry in the file.
        /// </summary>
        public static List<PendingMergeLink> GetMerges(
            WorkspaceInfo wkInfo, MountPoint mount)
        {
            MergesToCheckinData data = ReadMergesToCheckin(wkInfo);
            return data.GetMerges(mount);
        }

        public static IDictionary<MountPoint, IList<PendingMergeLink>> GetMerges(
            WorkspaceInfo wkInfo)
        {
            MergesToCheckinData data = ReadMergesToCheckin(wkInfo);
            return data.GetAllMerges();
        }

        /// <summary>
        /// Reads line by line until the end of the stream; the reader is not disposed, so the
        /// stream stays open for the caller to close.
        /// </summary>
        public static MergesToCheckinData Read(Stream st)
        {
            MergesToCheckinData result = new MergesToCheckinData();

            StreamReader reader = new StreamReader(st);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                ReadMerges(result, line);
            }

            return result;
        }

        public static void ReadMerges(
            MergesToCheckinData merges, string line)
        {
            // Lines without the merged-from key are ignored, so blank or unrelated lines do not
            // stop the read.
            int startMergedFroms =
                line.IndexOf(PendingMergeLinkParser.MERGED_FROM_KEY);

            if (startMergedFroms == -1)
                return;

            MountPoint mount;
            IList<PendingMergeLink> links =
                PendingMergeLinkParser.Parse(line, out mount);

            foreach (PendingMergeLink link in links)
            {
                merges.AddMerge(mount, link);
            }
        }

        /// <summary>
        /// Mounts with a null or empty link list are skipped, so no line is written for them. The
        /// writer is flushed but not closed, leaving the stream open for the caller.
        /// </summary>
        public static void Save(Stream st, MergesToCheckinData merges)
        {
            StreamWriter stWriter = new StreamWriter(st);

            foreach (MountPoint mount in merges.GetMountPoints())
            {
                IList<PendingMergeLink> links = merges.GetMerges(mount);

                if (links == null || links.Count == 0)
                    continue;

                stWriter.WriteLine(
                    PendingMergeLinkParser.GetString(mount, links));
            }

            stWriter.Flush();
        }

        static void SaveMergesToCheckin(
            WorkspaceInfo wkInfo, MergesToCheckinData data)
        {
            string filePath = WorkspaceConfigFile.InitWkConfigFile(
                wkInfo, "plastic.merges");

            int tStart = Environment.TickCount;

            // Opening with append set to false truncates any previous content before Save writes;
            // closing this writer in finally also closes its stream.
            StreamWriter stWriter = new StreamWriter(filePath, false);

            try
            {
                Save(stWriter.BaseStream, data);
            }
            finally
            {
                stWriter.Close();
                mLog.DebugFormat("SaveMergesToCheckin {0} ms", Environment.TickCount-tStart);
            }
        }

        static MergesToCheckinData ReadMergesToCheckin(WorkspaceInfo wkInfo)
        {
            string filePath = WorkspaceConfigFile.InitWkConfigFile(
                wkInfo, "plastic.merges");

            // A missing file reads as no pending merges.
            if (!File.Exists(filePath))
            {
                return new MergesToCheckinData();
            }

            int tStart = Environment.TickCount;

            // Opened read-only with FileShare.Read, and closed in finally even when parsing
            // throws.
            FileStream fs = new FileStream(
                filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

            try
            {
                return Read(fs);
            }
            finally
            {
                fs.Close();
                mLog.DebugFormat("ReadMergesToCheckin {0} ms", Environment.TickCount - tStart);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("WorkspaceDataStore");
    }
}
