/*
 * Reads directory contents as FsNode lists through a pluggable IFsNodeReader that defaults to the
 * platform reader, and locates single entries by name. A path is resolved by listing its parent
 * directory and matching the file name with PathHelper's name comparison. A path with no parent is
 * read directly as a root directory. Lookups report FsNode.Missing rather than null when nothing
 * is found.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common
{
    public class FsReader : IFsReader
    {
        public FsReader() : this(FsNodeReaders.DefaultFsNodeReader.GetDefaultReader())
        {
        }

        public FsReader(IFsNodeReader reader)
        {
            if (reader == null) throw new ArgumentNullException("reader");
            mDirNodesReader = reader;
        }

        public IReadOnlyList<FsNode> GetNodes(string directory)
        {
            return mDirNodesReader.GetDirectoryChildren(directory);
        }

        public FsNode GetFsNodeFromPath(string path)
        {
            string name = Path.GetFileName(path);
            string dir = Path.GetDirectoryName(path);

            // Path.GetDirectoryName returns null for a root such as "C:\" or "/", which has no
            // parent to list.
            if (dir == null)
                return GetRootDirectoryNode(path);

            IReadOnlyList<FsNode> nodes = GetNodes(dir);
            return FindFsNode(nodes, name);
        }

        public static FsNode FindFsNode(IEnumerable<FsNode> fsNodes, string name)
        {
            if (fsNodes == null)
                return FsNode.Missing;

            foreach (FsNode fsNode in fsNodes)
            {
                if (PathHelper.IsSameName(fsNode.Name, name))
                    return fsNode;
            }

            return FsNode.Missing;
        }

        /// <summary>
        /// Matching here uses the dictionary's own comparer, so for maps from GetNodesHashed it
        /// follows PathHelper's path comparer.
        /// </summary>
        public static FsNode FindFsNode(Dictionary<string, FsNode> fsNodes, string name)
        {
            if (fsNodes == null || fsNodes.Count == 0)
                return FsNode.Missing;

            FsNode fsNode;
            if (fsNodes.TryGetValue(name, out fsNode))
                return fsNode;

            return FsNode.Missing;
        }

        /// <summary>
        /// Null from the reader stays null, so callers can tell it apart from an empty directory.
        /// For names the path comparer treats as duplicates, the last node wins.
        /// </summary>
        public Dictionary<string, FsNode> GetNodesHashed(string directory)
        {
            IReadOnlyList<FsNode> nodes = GetNodes(directory);

            if (nodes == null)
                return null;

            if (nodes.Count == 0)
                return new Dictionary<string, FsNode>(0);

            var resultNodes = new Dictionary<string, FsNode>(nodes.Count, PathHelper.GetPathComparer());
            foreach (FsNode node in nodes)
            {
                resultNodes[node.Name] = node;
            }

            return resultNodes;
        }

        static FsNode GetRootDirectoryNode(string directory)
        {
            var dirInfo = new DirectoryInfo(directory);
            if (!dirInfo.Exists)
                return FsNode.Missing;

            // A root node gets size 0 and protection -1 and is never a symlink; read-only comes
            // from the directory attributes.
            return new FsNode(
                (dirInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly,
                true,
                dirInfo.LastWriteTimeUtc,
                dirInfo.Name,
                0, -1, false);
        }

        public interface IFsNodeReader
        {
            IReadOnlyList<FsNode> GetDirectoryChildren(string directory);
        }

        readonly IFsNodeReader mDirNodesReader;
    }
}
