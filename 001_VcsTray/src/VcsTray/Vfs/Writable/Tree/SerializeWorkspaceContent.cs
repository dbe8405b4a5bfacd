/*
 * Writes a workspace content snapshot to a stream in the fixed order that
 * DeserializeWorkspaceContent reads. The order is the version byte, the changeset id, the
 * repository spec and SEID tables and the node tree, a presence flag with the changes tree, then
 * the selector and the workspace tree version. The tables are gathered from the tree before any
 * node is written, so the node writer gets the same lists. Any change to the field order must be
 * mirrored in the reader, which branches on the stored version byte.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.WorkspaceServer;

namespace VcsTray.Vfs.Writable.Tree
{
    internal static class SerializeWorkspaceContent
    {
        /// <summary>
        /// The reader returns null for stream versions above this value, and it reads the selector
        /// only from version 2 and the tree version only from version 3.
        /// </summary>
        internal const byte CURRENT_VERSION = 4;

        internal static void Serialize(
            Stream stream,
            WorkspaceContent workspaceContent)
        {
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);

            writer.WriteByte(CURRENT_VERSION);
            writer.WriteInt64(workspaceContent.GetChangesetId());

            SerializeNodeTree(
                writer,
                workspaceContent.GetTree());

            SerializeChangedTree(
                workspaceContent.GetChangesTree(),
                writer);

            // Selector was added on V2
            writer.WriteString(workspaceContent.GetSelector());

            // WkTreeVersion was added on V3
            writer.WriteByte(workspaceContent.GetWkTreeVersion());
        }

        static void SerializeNodeTree(
            PlasticBinaryWriter writer,
            Node tree)
        {
            List<RepositorySpec> repSpecs = new List<RepositorySpec>();
            List<SEID> seids = new List<SEID>();

            // The tables must be complete before the node tree is written, because both the table
            // writers and the node writer receive these same lists.
            LookForSeidsAndRepSpecs(tree, repSpecs, seids);

            RepSpecDataStore.WriteRepSpecs(writer, repSpecs);
            SeidDataStore.WriteSeids(writer, seids);

            Node.SerializeNode.Serialize(writer, tree, repSpecs, seids);
        }

        static void SerializeChangedTree(
            Codice.Client.Commands.Tree.TreeChangedNode chgTree,
            PlasticBinaryWriter writer)
        {
            // The flag is written even for a null tree, so the reader knows whether changed-tree
            // data follows.
            writer.WriteBool(chgTree != null);

            if (chgTree == null)
                return;

            // The changed-tree format version is a fixed argument here and does not follow
            // CURRENT_VERSION.
            TreeChangedDataStore.SerializeChangedTreeUsingVersion(
                writer, chgTree, 10);
        }

        /// <summary>
        /// Depth-first walk with an explicit stack that collects each distinct repository spec and
        /// owner SEID in first-seen order. A node's own spec and its xlink target's spec both
        /// count. Duplicates are skipped by List.Contains equality, which is a linear scan per
        /// node. A node without ControlledInfo is skipped, and children that are not controlled are
        /// never pushed, so private subtrees add nothing.
        /// </summary>
        static void LookForSeidsAndRepSpecs(
            Node tree, List<RepositorySpec> repSpecs, List<SEID> seids)
        {
            Stack<Node> nodes = new Stack<Node>();

            nodes.Push(tree);

            while (nodes.Count > 0)
            {
                Node currentNode = nodes.Pop();
                Node.Controlled controlled = currentNode.ControlledInfo;

                if (controlled == null)
                    continue;

                RepositorySpec repSpec = controlled.RepSpec;

                if (!repSpecs.Contains(repSpec))
                    repSpecs.Add(repSpec);

                if (controlled.Xlink != null &&
                    !repSpecs.Contains(controlled.Xlink.RepSpec))
                    repSpecs.Add(controlled.Xlink.RepSpec);

                SEID seid = controlled.RevInfo.Owner;

                // Owners that are null are left out of the table.
                if (seid != null &&
                    !seids.Contains(seid))
                    seids.Add(seid);

                List<Node> children = currentNode.GetChildrenCopy();

                if (children == null)
                    continue;

                foreach (Node child in children)
                {
                    if (!child.IsControlled())
                        continue;

                    nodes.Push(child);
                }
            }
        }
    }
}
