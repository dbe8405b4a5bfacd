/*
 * Records which P4 depot file revision each item revision of a tree corresponds to, by matching
 * depot paths against the names of the tree's nodes. Map keeps only the pulled files whose head
 * action added or changed content. It then walks the tree breadth first with a queue of DirInfo
 * entries, each pairing a directory node with the offset in the depot path where its children's
 * names begin and the files still unmatched under it. MapDir maps matching files directly and
 * hands the rest down to subdirectories, removing each file from its list as it goes so no file is
 * matched twice. The storage is flushed once, after the whole walk.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Foreign.P4.Tasks.CommandLine;

namespace Codice.Client.BaseCommands.Sync
{
    public static class MapP4PulledRevisions
    {
        /// <summary>
        /// Works on a copy of p4Files, so the caller's list is left unchanged while matched entries
        /// are removed. The early returns leave without calling Flush.
        /// </summary>
        public static void Map(
            string p4BranchPath,
            List<P4FileMetaData> p4Files,
            TreeNode plasticTree,
            P4RevisionStorage revisionStorage,
            System.StringComparison pathComparison)
        {
            if (p4Files.Count == 0)
                return;

            if (!plasticTree.HasChildren)
                return;

            List<P4FileMetaData> pendingFiles = new List<P4FileMetaData>(
                p4Files);

            // Files whose head action is not add, branch, edit, integrate or move/add get no
            // mapping, so deleted heads are dropped here.
            RemoveNotMappedFiles(pendingFiles);

            if (pendingFiles.Count == 0)
                return;

            Queue<DirInfo> pendingDirectories = new Queue<DirInfo>();

            // The start index skips the branch path and its trailing slash: for branch path
            // "//depot/main" (12 characters) the root's children start at index 13, as in
            // "//depot/main/a.txt".
            pendingDirectories.Enqueue(
                new DirInfo(
                    plasticTree,
                    p4BranchPath.Length + 1,
                    pendingFiles));

            while (pendingDirectories.Count > 0)
            {
                DirInfo dirInfo = pendingDirectories.Dequeue();

                MapDir(
                    dirInfo.Node,
                    dirInfo.DirPathStartIndex,
                    dirInfo.P4FilesUnderDir,
                    revisionStorage,
                    pathComparison,
                    pendingDirectories);
            }

            // Final save
            revisionStorage.Flush();
        }

        /// <summary>
        /// Handles one directory level: files are matched at once, while subdirectories take their
        /// share of p4Files and are queued, so the walk goes level by level. Children without
        /// RevInfo are skipped. Once p4Files is empty no later child can match, so the loop stops
        /// early.
        /// </summary>
        static void MapDir(
            TreeNode node,
            int dirPathStartIndex,
            List<P4FileMetaData> p4Files,
            P4RevisionStorage revisionStorage,
            System.StringComparison pathComparison,
            Queue<DirInfo> pendingDirs)
        {
            foreach (TreeNode childNode in node.Children)
            {
                if (childNode.RevInfo == null)
                    continue;
            
                if (!childNode.IsDirectory())
                {
                    if (!TryRemoveFile(
                            childNode.Name,
                            dirPathStartIndex,
                            p4Files,
                            pathComparison,
                            out P4FileMetaData p4File))
                    {
                        continue;
                    }

                    // Maps the item revision id to the depot path and head revision of the matched
                    // file.
                    revisionStorage.SaveRevisionMapping(
                        childNode.RevInfo.Id,
                        p4File.DepotPath,
                        p4File.HeadRev);

                    if (p4Files.Count == 0)
                        return;

                    continue;
                }

                if (!childNode.HasChildren)
                    continue;

                List<P4FileMetaData> p4FilesUnderDir = RemoveFilesUnderDir(
                    childNode.Name,
                    dirPathStartIndex,
                    p4Files,
                    pathComparison);

                if (p4FilesUnderDir.Count == 0)
                    continue;

                // The child's names start after this directory's name and a slash: from start 13
                // with directory "src" they start at 17.
                pendingDirs.Enqueue(
                    new DirInfo(
                        childNode,
                        dirPathStartIndex + childNode.Name.Length + 1,
                        p4FilesUnderDir));

                if (p4Files.Count == 0)
                    return;
            }
        }

        /// <summary>
        /// Linear search: the first file whose depot path is exactly name at nameStartIndex is
        /// removed and returned, so duplicate paths are consumed one node at a time.
        /// </summary>
        static bool TryRemoveFile(
            string name,
            int nameStartIndex,
            List<P4FileMetaData> p4Files,
            System.StringComparison pathComparison,
            out P4FileMetaData p4File)
        {
            for (int i = 0; i < p4Files.Count; i++)
            {
                p4File = p4Files[i];

                if (!IsFilePath(
                        p4File.DepotPath,
                        nameStartIndex,
                        name,
                        pathComparison))
                {
                    continue;
                }

                p4Files.RemoveAt(i);
                return true;
            }

            p4File = null;
            return false;
        }

        static bool IsFilePath(
            string depotPath,
            int nameStartIndex,
            string name,
            System.StringComparison pathComparison)
        {
            // The length check makes the bounded IndexOf succeed only when the name fills the rest
            // of the path: "//depot/main/a.txt" with start 13 and "a.txt" gives 13 + 5 = 18, the
            // full length.
            return depotPath.Length == nameStartIndex + name.Length
                && nameStartIndex == depotPath.IndexOf(
                    name, nameStartIndex, name.Length, pathComparison);
        }

        static List<P4FileMetaData> RemoveFilesUnderDir(
            string dirName,
            int dirPathStartIndex,
            List<P4FileMetaData> p4Files,
            System.StringComparison pathComparison)
        {
            List<P4FileMetaData> p4FilesUnderDir =
                new List<P4FileMetaData>();

            // Walks backwards so RemoveAt does not shift entries not yet visited; the returned
            // list comes out in reverse order.
            for (int i = p4Files.Count - 1; i >= 0; i--)
            {
                P4FileMetaData p4file = p4Files[i];

                if (!IsUnderDir(
                        p4file.DepotPath,
                        dirName,
                        dirPathStartIndex,
                        pathComparison))
                {
                    continue;
                }

                p4FilesUnderDir.Add(p4file);
                p4Files.RemoveAt(i);
            }

            return p4FilesUnderDir;
        }

        static void RemoveNotMappedFiles(
            List<P4FileMetaData> p4Files)
        {
            for (int i = p4Files.Count - 1; i >= 0; i--)
            {
                if (IsFileActionMapNeeded(p4Files[i].HeadAction))
                    continue;

                p4Files.RemoveAt(i);
            }
        }

        static bool IsFileActionMapNeeded(P4FileAction fileAction)
        {
            return
                fileAction == P4FileAction.Add ||
                fileAction == P4FileAction.Branch ||
                fileAction == P4FileAction.Edit ||
                fileAction == P4FileAction.Integrate ||
                fileAction == P4FileAction.MoveAdd;
        }

        static bool IsUnderDir(
            string depotPath,
            string dirName,
            int dirStartIndex,
            System.StringComparison pathComparison)
        {
            // Requiring a '/' right after the name also rejects siblings that share a prefix, such
            // as "srcx/a" for directory "src".
            int dirEndIndex = dirStartIndex + dirName.Length;

            // to accept only dirs under (not == to) the current one
            return depotPath.Length > dirEndIndex
                && depotPath[dirEndIndex] == '/'
                && dirStartIndex == depotPath.IndexOf(
                    dirName, dirStartIndex, dirName.Length, pathComparison);
        }

        /// <summary>
        /// Work item of the breadth-first walk; each list is carved out of its parent's list by
        /// RemoveFilesUnderDir, so no file sits in two entries.
        /// </summary>
        struct DirInfo
        {
            internal readonly TreeNode Node;
            internal readonly int DirPathStartIndex;
            internal readonly List<P4FileMetaData> P4FilesUnderDir;

            internal DirInfo(
                TreeNode node,
                int dirPathStartIndex,
                List<P4FileMetaData> p4FilesUnderDir)
            {
                Node = node;
                DirPathStartIndex = dirPathStartIndex;
                P4FilesUnderDir = p4FilesUnderDir;
            }
        }
    }
}
