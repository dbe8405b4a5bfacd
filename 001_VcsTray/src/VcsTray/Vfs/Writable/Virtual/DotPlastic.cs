// BuildFileSystemComponents builds the workspace's config folder (.plastic) and its virtual files
// with DotPlastic. The file names are the ones BuildFileSystemComponents looks up again when it
// loads saved content.
using System;
using System.IO;

using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable.Virtual
{
    internal static class DotPlastic
    {
        internal const string PLASTIC_WKTREE = "plastic.wktree";
        internal const string PLASTIC_CHANGES = "plastic.changes";
        internal const string PLASTIC_WORKSPACE = "plastic.workspace";
        internal const string PLASTIC_SELECTOR = "plastic.selector";
        internal const string PLASTIC_SET_SELECTOR_PROGRESS = "plastic.setselectorprogress";
        internal const string VFS_DOWNLOAD_FILES = "vfs_download_files";

        /// <summary>
        /// The config folder is a private, hidden directory under the workspace root. An existing
        /// one is kept, so the call can be repeated.
        /// </summary>
        internal static Node Add(Node tree, string dotPlasticFolderName, DateTime timestamp)
        {
            return AddPrivateNode(
                tree, dotPlasticFolderName,
                FileAttributes.Directory | FileAttributes.Hidden,
                timestamp);
        }

        internal static Node AddPlasticWkTree(Node dotPlasticNode, DateTime timestamp)
        {
            return AddVirtualFile(dotPlasticNode, PLASTIC_WKTREE, timestamp);
        }

        internal static Node AddPlasticWkChangesTree(Node dotPlasticNode, DateTime timestamp)
        {
            return AddVirtualFile(dotPlasticNode, PLASTIC_CHANGES, timestamp);
        }

        internal static Node AddPlasticWorkspace(Node dotPlasticNode, DateTime timestamp)
        {
            return AddVirtualFile(dotPlasticNode, PLASTIC_WORKSPACE, timestamp);
        }

        internal static Node AddPlasticSelector(Node dotPlasticNode, DateTime timestamp)
        {
            return AddVirtualFile(dotPlasticNode, PLASTIC_SELECTOR, timestamp);
        }

        internal static Node AddPlasticSetSelectorProgress(Node dotPlasticNode, DateTime timestamp)
        {
            return AddVirtualFile(dotPlasticNode, PLASTIC_SET_SELECTOR_PROGRESS, timestamp);
        }

        internal static Node AddPlasticVfsDownloadFiles(Node dotPlasticNode, DateTime timestamp)
        {
            return AddVirtualFile(dotPlasticNode, VFS_DOWNLOAD_FILES, timestamp);
        }

        /// <summary>
        /// The node only stands in the tree; its content is served by the virtual file that
        /// BuildFileSystemComponents binds to the node id, so it starts empty.
        /// </summary>
        static Node AddVirtualFile(Node dotPlasticNode, string name, DateTime timestamp)
        {
            return AddPrivateNode(dotPlasticNode, name, FileAttributes.Normal, timestamp);
        }

        static Node AddPrivateNode(
            Node parent, string name, FileAttributes attributes, DateTime timestamp)
        {
            Node existing = parent.GetChildByName(name);
            if (existing != null)
                return existing;

            Node node = Node.BuildPrivateNode(timestamp, name, attributes);
            parent.AddChild(node, name);
            return node;
        }
    }
}
