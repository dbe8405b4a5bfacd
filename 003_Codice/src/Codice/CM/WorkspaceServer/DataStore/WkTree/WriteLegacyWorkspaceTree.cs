/*
 * Writes a workspace tree in the legacy sequential format, for versions 8 and below, through
 * PlasticBinaryWriter. The output holds a header string and version byte, the loaded changeset id,
 * the repository spec and SEID tables, then every node depth-first with its child count. Options
 * derived from the version decide whether optional fields are present: full local info, filesystem
 * protection, xlink expansion rules, repository modules and a trailing transformed-rules Int32.
 * WalkTree runs before any table is written, so nodes can refer to repository specs and owners by
 * their position in the collected lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;

namespace Codice.CM.WorkspaceServer.DataStore.WkTree
{
    /// <summary>
    /// Knows how to write the legacy wktree file.
    /// </summary>
    public class WriteLegacyWorkspaceTree
    {
        /// <summary>
        /// Written as the first string of every legacy file, ahead of the version byte.
        /// </summary>
        public const string TREE_HEADER = "Plastic SCM wktree file";

        /// <summary>
        /// The first Int64 is written in all three cases. Whether hash and size follow depends only
        /// on the version's options, not on the data.
        /// </summary>
        public static void WriteFileLocalInfo(
            PlasticBinaryWriter writer,
            FileLocalInfo localInfo,
            LegacyWorkspaceTreeOptions.Options options
        )
        {
            // If the node has no localInfo we save -1 as Timestamp
            if (localInfo == null)
            {
                writer.WriteInt64(-1);
                return;
            }

            // Local info is disabled, only the timestamp is saved
            if (!LegacyWorkspaceTreeOptions.IsLocalInfoEnabled(options))
            {
                writer.WriteInt64(localInfo.UtcTimestamp.Ticks);
                return;
            }

            writer.WriteInt64(localInfo.UtcTimestamp.Ticks);
            WriteHashInfo(localInfo.Hash, writer);
            writer.WriteInt64(localInfo.Size);
        }

        static void WriteHashInfo(HashInfo hashInfo, PlasticBinaryWriter writer)
        {
            // An empty hash is stored as an empty string rather than Base64-encoded.
            string hashEncoded = hashInfo.IsEmpty ? string.Empty : Convert.ToBase64String(hashInfo.Hash);
            writer.WriteString(hashEncoded);
        }

        static void WriteFsProtection(
            PlasticBinaryWriter writer,
            int itemFsProtection,
            LegacyWorkspaceTreeOptions.Options options)
        {
            // Older versions omit this field, and then nothing at all is written for it.
            if (!LegacyWorkspaceTreeOptions.IsWorkspaceFsProtectionNeeded(options))
                return;

            writer.WriteInt32(itemFsProtection);
        }

        /// <summary>
        /// The repository is written as an Int16 position in repSpecs, not as a full spec, so
        /// repSpecs must be the same list that is written to the file.
        /// </summary>
        public static void WriteXlink(
            PlasticBinaryWriter writer,
            IList repSpecs,
            ClientXlink xlink,
            LegacyWorkspaceTreeOptions.Options options
        )
        {
            SerializedObjectManager.SerializeGUID(xlink.GUID, writer);
            writer.WriteString(xlink.Name);
            SerializedObjectManager.SerializeGUID(xlink.ChangesetGuid, writer);
            writer.WriteInt64(xlink.ChangesetId);
            writer.WriteString(xlink.Root);
            // IndexOf returns -1 when the spec is absent, which would then be written as -1.
            // WalkTree adds every xlink's spec, which prevents that on the Write path.
            writer.WriteInt16((short)repSpecs.IndexOf(xlink.RepSpec));
            writer.WriteBool(xlink.RelativeRepository);
            writer.WriteBool(xlink.RelativeServer);

            if (!LegacyWorkspaceTreeOptions.AreXlinkExpansionRulesNeeded(options))
                return;

            TreeXlinkExpansionRules.Write(writer, xlink.ExpansionRules);
        }

        public static void WriteUsingLegacyVersionForTesting(string filePath,                 // v10
                                         WorkspaceTreeNode wkTree,                       // v10
                                         long loadedChangesetId,                         // v10
                                         byte legacyVersion)
        {
            // FileMode.Create truncates any existing file at the path.
            using (FileStream file = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                WriteUsingVersion(file, wkTree, loadedChangesetId, legacyVersion);          // v10
            }
        }

        internal static void Write(WorkspaceTreeNode wkTree, long loadedChangesetId, FileStream file)
        {
            // Production writes always use version 8.
            WriteUsingVersion(file, wkTree, loadedChangesetId, WriteWorkspaceTree.VERSION_08);
        }

        static void WriteUsingVersion(FileStream fileStream,                                  // v10
                        WorkspaceTreeNode wkTree,                               // v10
                        long loadedChangesetId,                                 // v10
                        byte legacyVersion)
        {
            // Versions above 8 use the newer record-based format and are rejected here.
            if (legacyVersion > WriteWorkspaceTree.VERSION_08)
                throw new InvalidOperationException($"Unsupported legacy version: {legacyVersion}");

            PlasticBinaryWriter writer = new PlasticBinaryWriter(fileStream);           // v10

            writer.WriteString(TREE_HEADER);
            writer.WriteByte(legacyVersion);                                        // v10

            List<RepositorySpec> repSpecs = new List<RepositorySpec>();
            List<SEID> seids = new List<SEID>();

            // Both lists must be complete before they are serialized, because WriteNode writes
            // positions into them.
            WalkTree(wkTree, repSpecs, seids);

            writer.WriteInt64(loadedChangesetId);

            RepSpecDataStore.WriteRepSpecs(writer, repSpecs);
            SeidDataStore.WriteSeids(writer, seids);

            LegacyWorkspaceTreeOptions.Options options =
               LegacyWorkspaceTreeOptions.GetOptionsFromVersion(legacyVersion);       // v10

            WriteNode(writer, wkTree, repSpecs, seids, options);

            // Only versions whose options include the transformed-rules section end with a zero
            // Int32.
            if (!LegacyWorkspaceTreeOptions.IsTransformedRulesVersion(options))         // v10
                return;

            writer.WriteInt32(0);
        }

        static void WalkTree(
            WorkspaceTreeNode wkNode,
            List<RepositorySpec> repSpecs,
            List<SEID> seids)
        {
            // Contains keeps the list distinct; each lookup is a linear scan.
            if (!repSpecs.Contains(wkNode.RepSpec))
            {
                repSpecs.Add(wkNode.RepSpec);
            }

            if (XlinkWorkspaceTreeNode.IsXlinkWkNode(wkNode))
            {
                RepositorySpec xlinkRepSpec = ((XlinkWorkspaceTreeNode)wkNode).Xlink.RepSpec;

                if (!repSpecs.Contains(xlinkRepSpec))
                {
                    repSpecs.Add(xlinkRepSpec);
                }
            }

            // A null owner is never added; its lookup is done first and then skipped.
            if (!seids.Contains(wkNode.RevInfo.Owner))
            {
                if (wkNode.RevInfo.Owner != null)
                    seids.Add(wkNode.RevInfo.Owner);
            }

            // A null Children marks a leaf, so the recursion stops here.
            if (wkNode.Children == null)
                return;

            foreach (WorkspaceTreeNode child in wkNode.Children)
                WalkTree(child, repSpecs, seids);
        }
        /// <summary>
        /// Writes one node and then recurses into its children, giving depth-first pre-order.
        /// </summary>
        static void WriteNode(
            PlasticBinaryWriter writer,
            WorkspaceTreeNode wkNode,
            IList repSpecs,
            IList seids,
            LegacyWorkspaceTreeOptions.Options options
       )
        {
            // The node type is taken from the instance type and used both for the stored name and
            // to decide whether xlink fields follow.
            NodeType nodeType = StorableNodeTranslator.GetNodeTypeFromInstanceType(wkNode);
            string storableName = StorableNodeTranslator.GetStorableName(wkNode.Name, nodeType);

            writer.WriteString(storableName);
            WriteFileLocalInfo(writer, wkNode.LocalInfo, options);
            writer.WriteInt16((short)repSpecs.IndexOf(wkNode.RepSpec));
            // The owner is written by reference into seids; whether repository modules are
            // included depends on the version.
            RevisionInfoDataStore.WriteRevisionInfoV8AndPrevious(
                writer, wkNode.RevInfo, seids,
                LegacyWorkspaceTreeOptions.AreRepositoryModulesNeeded(options)
            );

            WriteFsProtection(writer, wkNode.ItemFsProtection, options);
            WriteExtraNodeFields(writer, wkNode, nodeType, repSpecs, options);

            // A null children list is written as a count of zero, the same as an empty list.
            if (wkNode.Children == null)
            {
                writer.WriteUInt32(0);              // node has no children
                return;
            }

            // The count comes from ChildrenCount, so it must equal the number of children
            // enumerated below.
            writer.WriteUInt32((uint)wkNode.ChildrenCount);

            foreach (WorkspaceTreeNode child in wkNode.Children)
                WriteNode(writer, child, repSpecs, seids, options);
        }

        static void WriteExtraNodeFields(
            PlasticBinaryWriter writer,
            WorkspaceTreeNode node,
            NodeType type,
            IList repSpecs,
            LegacyWorkspaceTreeOptions.Options options)
        {
            // Every non-Normal node is treated as an xlink node, and its xlink data is appended
            // after the regular fields.
            if (type == NodeType.Normal)
                return;

            ClientXlink xlink = (node as XlinkWorkspaceTreeNode).Xlink;

            WriteXlink(writer, repSpecs, xlink, options);
        }
    }
}
