/*
 * Keeps the list of known workspaces in a tab-separated text file and reads, filters and edits it.
 * Every public operation holds mWorkspacesFileLock while it touches the file, so calls within one
 * process never interleave on it. Each read opens the file anew, and each write rewrites it whole:
 * the two header comment lines, then the entries, then a blank line. An entry line holds id, name
 * and path, then an optional type column and an optional fifth column with an initial tree spec;
 * the nested Serialization class builds and splits these lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.CM.WorkspaceServer
{
    public static class AvailableWorkspacesDataStore
    {
        /// <summary>
        /// Calls TrySaveWorkspaces up to five times and stops at the first success, so a failure
        /// costs at most five attempts with a 100 ms pause after each. If all five fail, the method
        /// returns without raising.
        /// </summary>
        internal static void SaveWorkspaces(
            string workspacesFile,
            IList workspaces,
            WorkspaceInfo.WorkspaceType defaultWorkspaceType)
        {
            int maxRetries = 5;
            int curRetry = 0;
            bool savedSuccessfully = false;

            while (!savedSuccessfully && curRetry < maxRetries)
            {
                savedSuccessfully = TrySaveWorkspaces(
                    workspacesFile,
                    workspaces,
                    defaultWorkspaceType);

                curRetry++;
            }
        }

        /// <summary>
        /// Reads the file under the lock, then filters outside it, so the callback and the metadata
        /// reads do not block other file operations. Dynamic entries are kept as read; any other
        /// entry is kept only when its metadata folder yields a WorkspaceInfo. The result can
        /// therefore be shorter than the file, and the file itself is not changed.
        /// </summary>
        public static List<WorkspaceInfo> GetWorkspaces(
            string workspacesFile,
            System.Func<WorkspaceInfo, string> getWkConfigPath,
            WorkspaceInfo.WorkspaceType defaultWorkspaceType)
        {
            List<WorkspaceInfo> workspaces;
            lock (mWorkspacesFileLock)
            {
                workspaces = ReadWorkspacesFromFile(workspacesFile, defaultWorkspaceType);
            }

            if (workspaces.Count == 0)
                return workspaces;

            // Walking from the end lets RemoveAt run without shifting entries not yet visited.
            // With three entries where 0 and 2 fail, index 2 goes first and then index 0, and the
            // entry at 1 never moves before it is checked.
            for (int i = workspaces.Count - 1; i >= 0; i--)
            {
                if (workspaces[i].IsDynamic)
                    continue;

                // getWkConfigPath is called once for each non-dynamic entry, with that entry as
                // its argument.
                WorkspaceInfo wkInfoFromMetadataFolder = WorkspaceInfoDataStore.ReadWorkspaceInfoFromMetadataFolder(
                    getWkConfigPath(workspaces[i]),
                    workspaces[i].ClientPath);

                if (wkInfoFromMetadataFolder != null)
                    continue;

                workspaces.RemoveAt(i);
            }

            return workspaces;
        }

        public static string GetInitialTreeSpec(string workspacesFile, Guid wkId)
        {
            lock (mWorkspacesFileLock)
            {
                return DoGetInitialTreeSpec(workspacesFile, wkId);
            }
        }

        /// <summary>
        /// The lock spans the whole read and rewrite in DoSetInitialTreeSpec, so two updates in
        /// this process cannot overwrite each other's line.
        /// </summary>
        public static void SetInitialTreeSpec(
            string workspacesFile, Guid wkId, string initialTreeSpec)
        {
            lock (mWorkspacesFileLock)
            {
                DoSetInitialTreeSpec(workspacesFile, wkId, initialTreeSpec);
            }
        }

        public static void RemoveInitialTreeSpec(string workspacesFile, Guid wkId)
        {
            lock (mWorkspacesFileLock)
            {
                DoRemoveInitialTreeSpec(workspacesFile, wkId);
            }
        }

        /// <summary>
        /// The lock is taken once per attempt, so other operations can run between retries. Any
        /// exception is swallowed after the warning, and the 100 ms pause happens while the lock is
        /// still held.
        /// </summary>
        static bool TrySaveWorkspaces(
            string workspacesFile,
            IList workspaces,
            WorkspaceInfo.WorkspaceType defaultWorkspaceType)
        {
            lock (mWorkspacesFileLock)
            {
                try
                {
                    DoSaveWorkspaces(
                        workspacesFile,
                        workspaces,
                        defaultWorkspaceType);

                    return true;
                }
                catch
                {
                    mLog.WarnFormat(
                        "Error trying to save the workspaces: {0}",
                        workspacesFile);

                    Thread.Sleep(100);

                    return false;
                }
            }
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, and FileShare.Read lets other readers open
        /// it during the write. Each element of the IList is cast to WorkspaceInfo by the foreach.
        /// An element of another type throws, which TrySaveWorkspaces catches and counts as a
        /// failed attempt.
        /// </summary>
        static void DoSaveWorkspaces(
            string workspacesFile,
            IList workspaces,
            WorkspaceInfo.WorkspaceType defaultWorkspaceType)
        {
            using (FileStream fs = File.Open(workspacesFile, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (StreamWriter writer = new StreamWriter(fs))
            {
                Serialization.SerializeHeader(writer);

                foreach (WorkspaceInfo wkInfo in workspaces)
                {
                    writer.WriteLine(Serialization.Serialize(wkInfo, defaultWorkspaceType));
                }

                // The trailing blank line is harmless on read, because Deserialize returns null
                // for an empty line.
                writer.WriteLine();
            }
        }

        /// <summary>
        /// Takes no lock itself; the callers in this class already hold mWorkspacesFileLock. A
        /// missing file gives an empty list. Header, blank and malformed lines are skipped, so the
        /// list keeps file order but can have fewer entries than the file has lines.
        /// </summary>
        internal static List<
            WorkspaceInfo>
            ReadWorkspacesFromFile(
                string workspacesFile,
                WorkspaceInfo.WorkspaceType defaultWorkspaceType)
        {
            List<WorkspaceInfo> workspacesList = new List<WorkspaceInfo>();

            if (!File.Exists(workspacesFile))
                return workspacesList;

            using (StreamReader reader = new StreamReader(workspacesFile))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    WorkspaceInfo wkInfo = Serialization.Deserialize(line, defaultWorkspaceType);

                    if (wkInfo == null)
                        continue;

                    workspacesList.Add(wkInfo);
                }

                return workspacesList;
            }
        }

        /// <summary>
        /// Returns the spec from the first line whose id matches and that has exactly five columns
        /// with a non-empty fifth one. If the file is missing or no line qualifies, it returns
        /// string.Empty.
        /// </summary>
        static string DoGetInitialTreeSpec(string workspacesFile, Guid wkId)
        {
            if (!File.Exists(workspacesFile))
                return string.Empty;

            using (StreamReader reader = new StreamReader(workspacesFile))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string initialTreeSpec = Serialization.DeserializeInitialTreeSpec(line, wkId);

                    if (!string.IsNullOrEmpty(initialTreeSpec))
                        return initialTreeSpec;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// A missing file makes this a no-op, so no file is created. The whole file is read into
        /// memory and the reader is closed before the rewrite below reopens the same path.
        /// </summary>
        static void DoSetInitialTreeSpec(
            string workspacesFile, Guid wkId, string initialTreeSpec)
        {
            if (!File.Exists(workspacesFile))
                return;

            List<string> lines = new List<string>();

            string line;
            using (StreamReader reader = new StreamReader(workspacesFile))
            {
                while ((line = reader.ReadLine()) != null)
                {
                    // Parsed as Standard so that a line without a type column is taken as a
                    // Standard workspace when the matching entry is re-serialized.
                    WorkspaceInfo wkInfo = Serialization.Deserialize(line, WorkspaceInfo.WorkspaceType.Standard);

                    // Lines that do not parse are dropped here, including the old header and the
                    // blank final line. A fresh header is written below, so the header never
                    // doubles.
                    if (wkInfo == null)
                        continue;

                    // Lines of other workspaces are copied verbatim, keeping any tree spec they
                    // carry. If no line matches wkId, the file is rewritten with the same entries
                    // and no spec is added.
                    if (wkInfo.Id != wkId)
                    {
                        lines.Add(line);
                        continue;
                    }

                    // A matching line is rebuilt from parsed fields, with its type column always
                    // written.
                    lines.Add(Serialization.SerializeWithInitialTreeSpec(wkInfo, initialTreeSpec));
                }
            }

            // StreamWriter on a path overwrites the file. This is safe only because the reading
            // using block has already closed its handle.
            using (StreamWriter writer = new StreamWriter(workspacesFile))
            {
                Serialization.SerializeHeader(writer);

                foreach (string serializedLine in lines)
                {
                    writer.WriteLine(serializedLine);
                }

                writer.WriteLine();
            }
        }

        /// <summary>
        /// Follows the same read-then-rewrite sequence as DoSetInitialTreeSpec, and is a no-op when
        /// the file is missing.
        /// </summary>
        static void DoRemoveInitialTreeSpec(string workspacesFile, Guid wkId)
        {
            if (!File.Exists(workspacesFile))
                return;

            List<string> lines = new List<string>();

            string line;
            using (StreamReader reader = new StreamReader(workspacesFile))
            {
                while ((line = reader.ReadLine()) != null)
                {
                    WorkspaceInfo wkInfo = Serialization.Deserialize(line, WorkspaceInfo.WorkspaceType.Standard);

                    if (wkInfo == null)
                        continue;

                    // The matching line is rebuilt with Standard as the default type. A Standard
                    // entry therefore loses its type column, and any other type keeps it. For
                    // example, "id\tname\tpath\tStandard\tspec" becomes "id\tname\tpath".
                    if (wkInfo.Id != wkId)
                    {
                        lines.Add(line);
                        continue;
                    }

                    // serialize without initial tree spec
                    lines.Add(
                        Serialization.Serialize(
                            wkInfo,
                            WorkspaceInfo.WorkspaceType.Standard));
                }
            }

            using (StreamWriter writer = new StreamWriter(workspacesFile))
            {
                Serialization.SerializeHeader(writer);

                foreach (string serializedLine in lines)
                {
                    writer.WriteLine(serializedLine);
                }

                writer.WriteLine();
            }
        }

        static class Serialization
        {
            /// <summary>
            /// Leading whitespace is trimmed first, so indented comments are skipped too. The
            /// method returns null for comments, blank lines, lines with fewer than three columns,
            /// bad GUIDs and bad types, and it logs only the last three cases. A fifth column is
            /// ignored here.
            /// </summary>
            internal static WorkspaceInfo Deserialize(
                string line,
                WorkspaceInfo.WorkspaceType defaultWorkspaceType)
            {
                line = line.TrimStart();

                if (line.StartsWith(COMMENT))
                    return null;

                if (string.IsNullOrEmpty(line))
                    return null;

                string[] words = line.Split(SEPARATOR);

                if (words.Length < 3)
                {
                    mLog.ErrorFormat(
                        "Error reading workspaces file. Wrong line '{0}'",
                        line);

                    return null;
                }

                Guid wkId;
                if (!Guid.TryParse(words[0], out wkId))
                {
                    mLog.ErrorFormat(
                        "Error parsing GUID in workspaces file. Wrong line '{0}'",
                        line);

                    return null;
                }

                // "id\tname\tpath" takes defaultWorkspaceType. A fourth column is parsed
                // case-insensitively, so "standard" gives Standard. A fourth column that does not
                // parse rejects the whole line rather than falling back to the default.
                WorkspaceInfo.WorkspaceType workspaceType = defaultWorkspaceType;
                if (words.Length >= 4 &&
                    !Enum.TryParse<WorkspaceInfo.WorkspaceType>(words[3], true, out workspaceType))
                {
                    mLog.ErrorFormat(
                        "Error reading workspaces file. Wrong workspace type in '{0}'",
                        line);

                    return null;
                }

                return new WorkspaceInfo(
                        words[1],
                        PathHelper.RemoveLastSlash(words[2], Path.DirectorySeparatorChar),
                        wkId,
                        workspaceType);
            }

            /// <summary>
            /// Returns null, not an empty string, for any line that does not carry this workspace's
            /// spec; DoGetInitialTreeSpec checks with IsNullOrEmpty. Lines with three or four
            /// columns carry no spec.
            /// </summary>
            internal static string DeserializeInitialTreeSpec(string line, Guid wkId)
            {
                line = line.TrimStart();

                if (line.StartsWith(COMMENT))
                    return null;

                string[] words = line.Split(SEPARATOR);

                if (words.Length != 5)
                    return null; // no initial tree spec

                Guid wkIdFromWorkspacesFile;
                if (!Guid.TryParse(words[0], out wkIdFromWorkspacesFile))
                    return null; // wrong workspace id

                if (wkIdFromWorkspacesFile != wkId)
                    return null; // the initial tree spec belongs to another wk.

                return words[4]; // the initial tree spec
            }

            /// <summary>
            /// Both header lines start with COMMENT, so every reader in this class skips them.
            /// </summary>
            internal static void SerializeHeader(StreamWriter writer)
            {
                writer.WriteLine(COMMENT + " Known Unity VCS workspaces");
                writer.WriteLine(COMMENT + " Workspace ID\tWorkspace name\tWorkspace path\t[dynamic]");
            }

            /// <summary>
            /// The type column is written only when the type differs from defaultWorkspaceType.
            /// With Standard as the default, a Standard workspace gives three columns, and a
            /// workspace of another type gives four, the last being its type name.
            /// </summary>
            internal static string Serialize(
                WorkspaceInfo wkInfo,
                WorkspaceInfo.WorkspaceType defaultWorkspaceType)
            {
                string serializedWorkspaceInfo = string.Concat(
                    wkInfo.Id, SEPARATOR,
                    wkInfo.Name, SEPARATOR,
                    PathHelper.RemoveLastSlash(wkInfo.ClientPath, Path.DirectorySeparatorChar));

                if (wkInfo.Type == defaultWorkspaceType)
                    return serializedWorkspaceInfo;

                return serializedWorkspaceInfo + SEPARATOR + wkInfo.Type.ToString();
            }

            internal static string SerializeWithInitialTreeSpec(
                WorkspaceInfo wkInfo, string initialTreeSpec)
            {
                // The type column is always written, so the spec lands in the fifth column where
                // DeserializeInitialTreeSpec expects it.
                string serialized = Serialize(wkInfo, WorkspaceInfo.WorkspaceType.Standard);

                // Serialize with a Standard default leaves out the column only for Standard
                // workspaces, so only those need it appended here.
                if (wkInfo.Type == WorkspaceInfo.WorkspaceType.Standard)
                    serialized += SEPARATOR + wkInfo.Type.ToString();

                return serialized + SEPARATOR + initialTreeSpec;
            }

            const string COMMENT = "//";
            const char SEPARATOR = '\t';
        }

        static readonly ILog mLog = LogManager.GetLogger("WorkspaceDataStore");
        /// <summary>
        /// A process-wide monitor for every read and write of the workspaces file; it does not
        /// coordinate with other processes.
        /// </summary>
        static readonly object mWorkspacesFileLock = new object();
    }
}
