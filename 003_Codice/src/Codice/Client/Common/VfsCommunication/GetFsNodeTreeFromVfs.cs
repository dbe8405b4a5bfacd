/*
 * Fills a WatcherFsNodesCache from a file-system tree snapshot read from a fixed file under the
 * workspace root. TryPopulateCache opens the file, checks for a zero header byte, and hands the
 * rest of the stream to PopulateCacheFromCommunicationStream, which decodes the directories
 * breadth-first. For each directory, in the order they are dequeued, the stream holds an Int32
 * child count followed by that many node records. Children that are directories are queued, so
 * their own blocks are read later in turn. Directories marked as skipped are read only to keep the
 * stream aligned and are never stored in the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.Client.Common.FsNodeReaders;
using Codice.CM.WorkspaceServer.DataStore;
using Codice.LogWrapper;

namespace Codice.Client.Common.VfsCommunication
{
    public static class GetFsNodeTreeFromVfs
    {
        internal static bool TryPopulateCache(
            string rootPath,
            WatcherFsNodesCache cache)
        {
            string cacheFilePath = Path.Combine(
                rootPath,
                ".@0@fsnodetree");

            try
            {
                using (FileStream fs = new FileStream(
                           cacheFilePath,
                           FileMode.Open,
                           FileAccess.Read))
                {
                    // A first byte other than 0 rejects the whole snapshot before the cache is
                    // touched.
                    if (fs.ReadByte() != 0)
                        return false;

                    PopulateCacheFromCommunicationStream(fs, cache);
                }

                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error populting the FsNode cache from VFS for '{0}': {1}" + Environment.NewLine +
                    "{2}",
                    rootPath,
                    e.Message,
                    e.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Expects fs to sit just after the header byte, and reads until the queue is empty, so the
        /// queued directories, not the stream length, decide how many blocks are consumed.
        /// </summary>
        internal static void PopulateCacheFromCommunicationStream(
            FileStream fs,
            WatcherFsNodesCache cache)
        {
            // The queue order must match the order in which the directory blocks were written, or
            // every later record is misread.
            Queue<DirectoryEntry> dirs = new Queue<DirectoryEntry>();

            // first entry is always the root ("") - relative path to workspace root
            dirs.Enqueue(new DirectoryEntry(string.Empty, false));

            // leaveOpen is true, so disposing the reader does not close fs; the caller's using
            // block owns the stream.
            using (BinaryReader reader = new BinaryReader(fs, Encoding.UTF8, true))
            {
                while (dirs.Count > 0)
                {
                    DirectoryEntry currentDir = dirs.Dequeue();

                    if (currentDir.IsSkipped)
                    {
                        ProcessSkippedDirectory(reader, currentDir, dirs);
                    }
                    else
                    {
                        ProcessRegularDirectory(reader, currentDir, dirs, cache);
                    }
                }
            }
        }

        private static void ProcessSkippedDirectory(
            BinaryReader reader,
            DirectoryEntry currentDir,
            Queue<DirectoryEntry> pendingDirs)
        {
            // The records are still read in full, because each one must be consumed before the
            // next block can be reached.
            int nodesCount = reader.ReadInt32();

            if (nodesCount == 0)
                return;

            for (int i = 0; i < nodesCount; i++)
            {
                // Only the dir names are needed from a skipped directory
                FsNode fsNode = ReadFsNodeFromStream(reader);

                // Files are dropped, and subdirectories are queued as skipped too, so a skipped
                // directory's whole subtree is read but never cached.
                if (!fsNode.IsDir)
                    continue;

                pendingDirs.Enqueue(new DirectoryEntry(
                    BuildChildPath(currentDir.RelativePath, fsNode.Name),
                    true));
            }
        }

        private static void ProcessRegularDirectory(
            BinaryReader reader,
            DirectoryEntry currentDir,
            Queue<DirectoryEntry> pendingDirs,
            WatcherFsNodesCache cache)
        {
            int nodesCount = reader.ReadInt32();

            // An empty directory is still recorded, with an empty child list.
            if (nodesCount == 0)
            {  
                cache.SetDirectoryChildren(
                    currentDir.RelativePath,
                    new List<FsNode>(0));
                return;
            }

            // Only the root has an empty relative path, so the config-directory check applies to
            // top-level entries only.
            bool bIsWorkspaceRoot = string.IsNullOrEmpty(currentDir.RelativePath);

            var children = new List<FsNode>(nodesCount);

            for (int i = 0; i < nodesCount; i++)
            {
                var fsNode = ReadFsNodeFromStream(reader);

                // Workspace config directories at the root are left out of the root's children and
                // queued as skipped, so their contents are consumed but not cached.
                if (bIsWorkspaceRoot && WkChecker.IsWkConfigDir(fsNode.Name))
                {
                    // Enqueue and mark it as skipped
                    pendingDirs.Enqueue(new DirectoryEntry("\\" + fsNode.Name, true));
                }
                else
                {
                    children.Add(fsNode);

                    if (!fsNode.IsDir)
                        continue;

                    // Only directories have a block of their own in the stream, so only they are
                    // queued.
                    pendingDirs.Enqueue(new DirectoryEntry(
                        BuildChildPath(currentDir.RelativePath, fsNode.Name), false));
                }
            }

            // Children are stored in stream order once the whole block has been read.
            cache.SetDirectoryChildren(currentDir.RelativePath, children);
        }

        private static string BuildChildPath(string parentPath, string childName)
        {
            // The root is the empty string, so a top-level child 'src' becomes '\src' and its
            // child 'a' becomes '\src\a'.
            return parentPath + "\\" + childName;
        }

        private static FsNode ReadFsNodeFromStream(BinaryReader reader)
        {
            // C# evaluates arguments left to right, so this argument order is the field order in
            // the stream: two booleans, UTC ticks, a length-prefixed UTF-8 string, an Int64 and a
            // final boolean; the sixth constructor argument is fixed at -1 and is not read.
            return new FsNode(
                reader.ReadBoolean(),
                reader.ReadBoolean(),
                new DateTime(reader.ReadInt64(), DateTimeKind.Utc),
                reader.ReadString(),
                reader.ReadInt64(),
                -1,
                reader.ReadBoolean()
            );
        }

        static readonly ILog mLog = LogManager.GetLogger("VfsCommunication");

        /// <summary>
        /// Queue item that pairs a path relative to the workspace root with whether its block is
        /// read without being cached.
        /// </summary>
        private struct DirectoryEntry
        {
            public readonly string RelativePath;
            public readonly bool IsSkipped;

            internal DirectoryEntry(string relativePath, bool bIsSkipped)
            {
                RelativePath = relativePath;
                IsSkipped = bIsSkipped;
            }
        }
    }
}
