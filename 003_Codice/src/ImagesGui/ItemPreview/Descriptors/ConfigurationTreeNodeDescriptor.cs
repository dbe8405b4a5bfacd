/*
 * Builds a preview descriptor for a workspace tree node and its local path. A node that is private
 * or loaded, and whose file or directory exists at the path, is previewed from disk. Any other
 * node is described by its repository revision and downloaded later. For disk previews, the
 * identifying hash is computed from the local file when the node is private, added, checked out or
 * changed. Otherwise the hash is taken from the revision, so an unmodified file and a descriptor
 * of its revision compare equal. A revision-based descriptor is null when there is no revision or
 * its hash is empty.
 */
using System.IO;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Client.Common.GameUI;
using Codice.Client.GameUI.Trees;
using Codice.Utils;

namespace ImagesGui.ItemPreview.Descriptors
{
    public class ConfigurationTreeNodeDescriptor
    {
        public static PreviewDescriptor FromConfigurationTreeNode(
            string path, ConfigurationTreeNode configTreeNode, bool bIsVfs)
        {
            // Both conditions must hold. For example, a loaded node whose file was removed locally
            // fails the disk check and is previewed from its revision.
            if ((IsPrivateNode(configTreeNode) || configTreeNode.IsLoaded) &&
                IsOnDisk(path, configTreeNode))
            {
                return FromDisk(path, configTreeNode, bIsVfs);
            }

            // This path is reached for nodes that are neither private nor loaded, and for nodes
            // missing from disk.
            return FromRevisionInfo(configTreeNode);
        }

        static PreviewDescriptor FromRevisionInfo(
            ConfigurationTreeNode configurationTreeNode)
        {
            // A null descriptor tells the caller there is nothing to preview.
            if (configurationTreeNode.RevInfo == null)
                return null;

            if (configurationTreeNode.RevInfo.Hash.IsEmpty)
                return null;

            return new RevisionInfoPreviewDescriptor(
                configurationTreeNode.Name,
                configurationTreeNode.RevInfo.RepId,
                configurationTreeNode.RevInfo.Id,
                configurationTreeNode.RevInfo.Size,
                configurationTreeNode.RepSpec,
                TmpFileName.GenerateTmpFileName(configurationTreeNode.Name),
                configurationTreeNode.RevInfo.Hash,
                configurationTreeNode.IsDirectory);
        }

        static PreviewDescriptor FromDisk(
            string path, ConfigurationTreeNode configurationTreeNode, bool bIsVfs)
        {
            HashInfo diskHashInfo = GetHash(
                path, configurationTreeNode, bIsVfs);

            return new PreviewDescriptor(
                path, diskHashInfo,
                configurationTreeNode.IsDirectory);
        }

        static HashInfo GetHash(
            string path, ConfigurationTreeNode configurationTreeNode, bool bIsVfs)
        {
            // In the Workspace Explorer we have to take into account the status
            // that each node has (modified/changed etc.) since a different
            // file must be used for the blob in the right hand side.

            if (MustCalculateDiskHash(path, configurationTreeNode, bIsVfs))
            {
                return DiskHash.GetDiskHash(
                    path,
                    ClientConfig.IsFIPSCompliant() ?
                    HashAlgorithmType.Sha1 : HashAlgorithmType.Md5);
            }

            // A directory, or a file whose local content matches the repository, is identified by
            // the revision hash. Without revision info it gets an empty hash, and equality then
            // falls back to the path.
            return configurationTreeNode.RevInfo?.Hash ?? HashInfo.Empty;
        }

        static bool MustCalculateDiskHash(
            string path, ConfigurationTreeNode node, bool bIsVfs)
        {
            // Directories never get a disk hash. GetHash then uses the revision hash for them.
            if (node.IsDirectory)
                return false;

            // in the private configuration always return the disk hash
            if (IsPrivateNode(node))
                return true;

            // An added node has no repository content yet, so only its local file can identify it.
            if (node.IsAdded)
                return true;

            if (IsChanged(node, path, bIsVfs))
                return true;

            return false;
        }

        static bool IsPrivateNode(ConfigurationTreeNode node)
        {
            return node is PrivateConfigurationTreeNode;
        }

        static bool IsChanged(ConfigurationTreeNode node, string path, bool bIsVfs)
        {
            // A checked-out revision counts as changed without running the status check.
            if (node.RevInfo.CheckedOut)
                return true;

            return ConfigurationTreeNodeChangedStatus.IsChanged(node, path, bIsVfs);
        }

        static bool IsOnDisk(
            string path, ConfigurationTreeNode node)
        {
            // The check matches the node kind, so a file sitting at a directory node's path does
            // not count as on disk.
            if (node.IsDirectory)
                return Directory.Exists(path);

            return File.Exists(path);
        }
    }
}
