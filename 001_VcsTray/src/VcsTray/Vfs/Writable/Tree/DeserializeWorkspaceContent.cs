/*
 * Reads a workspace content snapshot back from a stream, in the same field order that
 * SerializeWorkspaceContent writes it. The order is a version byte, the changeset id, the
 * repository spec and SEID tables followed by the node tree, a flagged optional changes tree, then
 * the selector and the workspace tree version. Fields added in later format versions are read only
 * when the stored version reaches them, and any version newer than CURRENT_VERSION yields null.
 * The largest node id met while reading nodes comes back through maxNodeId.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.WorkspaceServer;

namespace VcsTray.Vfs.Writable.Tree
{
    internal static class DeserializeWorkspaceContent
    {
        internal static WorkspaceContent Deserialize(
            WorkspaceInfo wkInfo,
            Stream stream,
            out uint maxNodeId)
        {
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);

            // Set before the version check so the out value is assigned even on the null return;
            // the node reader only raises it through the ref.
            maxNodeId = 0;

            byte version = reader.ReadByte();
            // A stream from a newer format is rejected, while older ones are accepted with
            // defaults. For example, version 5 returns null, and version 1 reads neither the
            // selector nor the tree version.
            if (version > SerializeWorkspaceContent.CURRENT_VERSION)
                return null;

            long changeset = reader.ReadInt64();

            Node tree = DeserializeNodeTree(
                reader,
                version,
                ref maxNodeId);

            TreeChangedNode chgTree = DeserializeChangedTree(
                wkInfo,
                reader);

            string selector = null;

            if (version >= 2)
            {
                selector = reader.ReadString();
            }

            // Stays 0 for streams written before version 3, just as the selector stays null before
            // version 2.
            byte wkTreeVersion = 0;

            if (version >= 3)
            {
                wkTreeVersion = reader.ReadByte();
            }

            WorkspaceContent result = new WorkspaceContent(tree, changeset, selector, wkTreeVersion);

            // chgTree is null when the stream's presence flag was false.
            result.InitializeChangesTree(chgTree);

            return result;
        }

        static Node DeserializeNodeTree(
            PlasticBinaryReader reader,
            byte workspaceContentVersion,
            ref uint maxNodeId)
        {
            // The tables come before the nodes because the node reader receives them as lists,
            // just as the writer passes its collected lists when writing nodes.
            List<RepositorySpec> repSpecs = RepSpecDataStore.ReadRepSpecs(reader);
            List<SEID> seids = SeidDataStore.ReadSeids(reader);

            return Node.DeserializeNode.Deserialize(
                reader, workspaceContentVersion, repSpecs, seids, ref maxNodeId);
        }

        static TreeChangedNode DeserializeChangedTree(
            WorkspaceInfo wkInfo,
            PlasticBinaryReader reader)
        {
            bool hasChangesTree = reader.ReadBoolean();

            if (!hasChangesTree)
                return null;

            // A new LocalItemIdSequencer is created for every read.
            return TreeChangedDataStore.ReadChangedTree(
                wkInfo,
                new LocalItemIdSequencer(),
                reader);
        }
    }
}
