/*
 * Persists a workspace's changed-item tree to a binary file and loads it back. A file holds a
 * header string, a version byte, the SEID owner table, and then the nodes depth-first, each
 * followed by its children. The version sets Options flags that decide which optional fields
 * exist, and it also chooses the revision layout. Writing first walks the tree to collect owners
 * so revisions can refer to them by index. Reading recurses the same way, feeds added item ids to
 * the sequencer, gathers moved nodes per mount point, and resolves moves only after the whole tree
 * is loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.Commands.Xlinks;
using Codice.LogWrapper;
using Codice.CM.WorkspaceServer.DataStore;
using System.Linq;

namespace Codice.CM.WorkspaceServer
{
    public static class TreeChangedDataStore
    {
        // Versions
        const byte CHG_FS_PROTECTIONS_UPGRADE = 2;
        /// <summary>
        /// Each upgrade constant is the first file version that has the feature;
        /// GetOptionsFromVersion compares the version against them with &gt;=, except for the mount
        /// point format, which uses &lt;.
        /// </summary>
        const byte EXPANSION_RULES_UPGRADE = 3;
        const byte REPOSITORY_MODULES_UPGRADE = 5;
        const byte NEW_MOUNT_POINT_ID_FORMAT_UPGRADE = 7;
        public const byte REPLACED_FS_PROTECTION_UPGRADE = 8;

        /// <summary>
        /// Version 10 also switches revisions to the compact V10 layout; any other version uses the
        /// wide layout.
        /// </summary>
        public const byte CHG_TREE_VERSION_10 = 10;

        /// <summary>
        /// Files with a higher version are rejected by CheckIsValidVersion, while older versions
        /// are still read.
        /// </summary>
        const byte CURRENT_VERSION = CHG_TREE_VERSION_10;

        /// <summary>
        /// Must be the first string in the file; ReadChangedTree returns null rather than throwing
        /// when it differs.
        /// </summary>
        const string TREE_HEADER = "Plastic SCM wktree file";

        public static void SaveChangedTreeUsingVersionForTesting(
            string filePath, TreeChangedNode chgTree, byte version)
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                SerializeChangedTreeUsingVersion(new PlasticBinaryWriter(fs), chgTree, version);
            }
        }

        /// <summary>
        /// Returns null when OpenFileForReading yields no stream, and also when the header does not
        /// match. A read failure is handed to HandleReadingException and the exception it returns
        /// is thrown; the reader is closed in every case.
        /// </summary>
        internal static TreeChangedNode GetChangedTree(
            WorkspaceInfo wkInfo, string wkChangesFile,
            LocalItemIdSequencer localItemIdSequencer)
        {
            int T0 = Environment.TickCount;

            FileStream fs = OpenFileForReading.Open(wkChangesFile);

            if (fs == null)
                return null;

            PlasticBinaryReader reader = new PlasticBinaryReader(fs);

            try
            {
                TreeChangedNode result = ReadChangedTree(
                    wkInfo, localItemIdSequencer, reader);

                mLog.DebugFormat("Read chgTree for '{0}' in {1} ms",
                    wkInfo.ClientPath, Environment.TickCount - T0);

                return result;
            }
            catch (System.Exception ex)
            {
                throw OpenFileForReading.HandleReadingException(
                    ex, wkInfo.ClientPath, "changed tree");
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Steps must follow the write order: header, version check, owner table, then the node
        /// tree starting at the workspace root mount.
        /// </summary>
        public static TreeChangedNode ReadChangedTree(
            WorkspaceInfo wkInfo,
            LocalItemIdSequencer localItemIdSequencer,
            PlasticBinaryReader chgTreeReader)
        {
            string header = chgTreeReader.ReadString();
            if (header != TREE_HEADER)
                return null;

            byte version = chgTreeReader.ReadByte();
            // Throws for a newer version before any further bytes are parsed.
            CheckIsValidVersion(wkInfo, version);

            IList seids = SeidDataStore.ReadSeids(chgTreeReader);

            MovedReferencesBuilders movedRefsBuilders = new MovedReferencesBuilders();

            Options options = GetOptionsFromVersion(version);

            TreeChangedNode root = ReadChangedNode(
                chgTreeReader, 
                MountPointId.WORKSPACE_ROOT,
                seids, movedRefsBuilders, options, version, localItemIdSequencer);

            // Runs only after every node is read, so the builders have seen the moved nodes of all
            // mounts before references are resolved.
            movedRefsBuilders.ResolveMoveReferences();
            return root;
        }

        /// <summary>
        /// Returns the temporary path after writing, or returns null without creating a file when
        /// root is null, resetting the item id sequencer in that case. On a write error, the
        /// partial file is closed and deleted before the exception is rethrown.
        /// </summary>
        internal static string SaveChangedTreeOnTmpFile(
            WorkspaceInfo wkInfo,
            string chgTreeTmpFilePath,
            TreeChangedNode root,
            LocalItemIdSequencer localItemIdSequencer,
            byte chgTreeVersion)
        {
            int T0 = Environment.TickCount;

            if (root == null)
            {
                localItemIdSequencer.Reset();
                return null;
            }

            FileStream fs = new FileStream(
                chgTreeTmpFilePath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.Write);

            try
            {
                SerializeChangedTreeUsingVersion(
                    new PlasticBinaryWriter(fs), root, chgTreeVersion);

                fs.Close();

                return chgTreeTmpFilePath;
            }
            catch (System.Exception ex)
            {
                mLog.WarnFormat("Error writting changes tree for {0}. {1}",
                    wkInfo.ClientPath, ex.Message);

                fs.Close();
                File.Delete(chgTreeTmpFilePath);
                throw;
            }
            finally
            {
                mLog.DebugFormat("SaveChangedTree on tmp file {0} ms",
                    Environment.TickCount - T0);
            }
        }

        /// <summary>
        /// Writes straight to the workspace's plastic.changes config file with an 80 KB buffer. A
        /// null root leaves that file empty and resets the sequencer, and the stream is closed on
        /// every path.
        /// </summary>
        internal static void SaveChangedTreeForDynamicWk(
            WorkspaceInfo wkInfo,
            TreeChangedNode root,
            LocalItemIdSequencer localItemIdSequencer,
            byte chgTreeVersion)
        {
            int t0 = Environment.TickCount;
            string wkPlasticDir = WorkspaceConfigFile.GetWkConfigFile(wkInfo, "plastic.changes");

            const int BUFFER_SIZE_IN_BYTES = 80 * 1024;

            // Create truncates, so a shorter new tree leaves no stale trailing bytes after it.
            FileStream fs = new FileStream(
                wkPlasticDir,
                FileMode.Create,
                FileAccess.Write,
                FileShare.Write,
                BUFFER_SIZE_IN_BYTES);

            try
            {
                if (root == null)
                {
                    fs.SetLength(0);
                    localItemIdSequencer.Reset();
                    return;
                }

                SerializeChangedTreeUsingVersion(
                    new PlasticBinaryWriter(fs), root, chgTreeVersion);
            }
            finally
            {
                fs.Close();
                mLog.DebugFormat("SaveChangedTree for dynamic wk in {0} ms",
                    Environment.TickCount - t0);
            }
        }

        /// <summary>
        /// The owner table has to be collected and written before the nodes, because
        /// WriteChangedNode stores each owner as an index into this same list. The writer is
        /// flushed here, while closing the stream is left to the caller.
        /// </summary>
        public static void SerializeChangedTreeUsingVersion(
            PlasticBinaryWriter writer,
            TreeChangedNode root,
            byte version)
        {
            writer.WriteString(TREE_HEADER);

            // Version
            writer.WriteByte(version);

            List<SEID> seids = new List<SEID>();
            WalkTree(root, seids);

            SeidDataStore.WriteSeids(writer, seids);

            Options options = GetOptionsFromVersion(version);

            WriteChangedNode(writer, root, seids, version, options);
            writer.Flush();
        }

        /// <summary>
        /// For a version above CURRENT_VERSION, it logs an error, writes an external mismatch
        /// record and throws. An older version is only logged at info level, and reading goes on.
        /// </summary>
        static void CheckIsValidVersion(WorkspaceInfo wkInfo, byte fileVersion)
        {
           if (fileVersion > CURRENT_VERSION)
            {
                mLog.ErrorFormat("Newer changed tree version for workspace '{0}': {1} (current: {2})",
                    wkInfo.ClientPath, fileVersion, CURRENT_VERSION);

                WriteExternalLogFile.WriteWorkspaceVersionMismatch(wkInfo, fileVersion, CURRENT_VERSION);

                throw new CmClientException("NEWER_WORKSPACE_VERSION", wkInfo.ClientPath);
            }

            if (fileVersion == CURRENT_VERSION)
                return;

            mLog.InfoFormat("Old changed tree version for workspace '{0}': {1} (current: {2})",
                wkInfo.ClientPath, fileVersion, CURRENT_VERSION);
        }

        /// <summary>
        /// Field order must match WriteChangedNode exactly: name, optional FS protections,
        /// checked-out flag, status, revision, xlink data, optional replaced revision, child count,
        /// then the children recursively.
        /// </summary>
        static TreeChangedNode ReadChangedNode(
            PlasticBinaryReader reader,
            MountPointId mountId,
            IList seids,
            MovedReferencesBuilders movedRefsBuilders,
            Options options,
            byte version,
            LocalItemIdSequencer localItemIdSequencer)
        {
            string name = reader.ReadString();

            // -1 and -2 are the values a node gets when the file version does not store these
            // protections.
            int itemFSProtection = AreFsProtectionsNeeded(options) ? reader.ReadInt32() : -1;
            
            int replacedFsProtection = IsReplacedFsProtectionNeeded(options) 
                ? reader.ReadInt32() 
                : -2;

            bool bChildCheckedout = reader.ReadBoolean();
            // Written as an Int16 holding a byte value; the cast through byte keeps the low 8 bits
            // before converting to the enum.
            TreeNodeStatus status = (TreeNodeStatus)(byte)reader.ReadInt16();

            // No cache or repSpec is passed, so every node gets its own RevisionInfo object.
            RevisionInfo revInfo = ReadRevisionInfoForVersion(reader, null, null, seids, version);

            // Each added node's item id goes to Initialize, in the depth-first order the nodes are
            // read.
            if(IsAddedNode(status))
                localItemIdSequencer.Initialize(revInfo.ItemId);

            // The stored name encodes the node type; the node keeps the clean name with that
            // encoding removed.
            NodeType type = StorableNodeTranslator.GetNodeTypeFromName(name);
            name = StorableNodeTranslator.GetCleanName(name, type);

            TreeChangedNode node = new TreeChangedNode(name, revInfo, status);
            node.ItemFSProtection = itemFSProtection;
            node.SetAsReplacedFsProtection(replacedFsProtection);
            node.CheckedOut = bChildCheckedout;

            ReadAndFillExtraData(reader, node, type, options);

            // mountId is a local copy, so only this node's children see the xlink mount built from
            // the xlink GUID and the parent mount; moved nodes are then grouped under that mount.
            if (type != NodeType.Normal)
            {
                mountId = MountPointId.BuildForXlink(node.Xlink.GUID, mountId);
            }

            if (node.Moved)
                movedRefsBuilders.GetMovedReferencesBuilder(mountId).CheckChangedNode(node);

            // A flag says whether a replaced revision follows; it uses the same revision layout as
            // the main one.
            bool bHasReplaced = reader.ReadBoolean();
            if (bHasReplaced)
            {
                node.SetAsReplaced(ReadRevisionInfoForVersion(
                    reader, null, null, seids, version));
            }

            // A count of 0 returns at once; otherwise that many child nodes follow, each read
            // recursively and added in stored order.
            uint childCount = reader.ReadUInt32();
            if (childCount == 0)
                return node;

            for (int i = 0; i < childCount; i++)
            {
                TreeChangedNode child = ReadChangedNode(reader, mountId, seids,
                    movedRefsBuilders, options, version, localItemIdSequencer);
                node.AddChildWithoutChecks(child);
            }

            return node;
        }

        /// <summary>
        /// Writable is derived from the node type decoded from the name, not stored with the xlink
        /// data.
        /// </summary>
        static void ReadAndFillExtraData(
            PlasticBinaryReader reader,
            TreeChangedNode node,
            NodeType type,
            Options options)
        {
            // XlinkNode status is stored in the name
            if (type == NodeType.Normal)
                return;

            node.Xlink = ReadXlink(reader, options);
            node.Xlink.Writable = (NodeType.WritableXlink == type);
        }

        /// <summary>
        /// Reads fields in the order WriteXlink writes them; the two strings after Root go to
        /// BuildFromNameAndResolvedServer, so their order must stay in step with the writer.
        /// Expansion rules exist only from EXPANSION_RULES_UPGRADE on; for older files
        /// ExpansionRules is left unset.
        /// </summary>
        static ClientXlink ReadXlink(
            PlasticBinaryReader reader,
            Options options)
        {
            ClientXlink xlink = new ClientXlink();

            xlink.GUID = SerializedObjectManager.DeserializeGUID(reader);
            xlink.Name = reader.ReadString();
            xlink.ChangesetGuid = SerializedObjectManager.DeserializeGUID(reader);
            xlink.ChangesetId = reader.ReadInt64();
            xlink.Root = reader.ReadString();
            string repository = reader.ReadString();
            string server = reader.ReadString();

            xlink.RepSpec = RepositorySpec.BuildFromNameAndResolvedServer(
                server, repository);

            xlink.RelativeRepository = reader.ReadBoolean();
            xlink.RelativeServer = reader.ReadBoolean();

            if (!AreXlinkExpansionRulesNeeded(options))
                return xlink;

            xlink.ExpansionRules = TreeXlinkExpansionRules.Read(reader);

            return xlink;
        }

        static bool IsAddedNode(TreeNodeStatus status)
        {
            return status == TreeNodeStatus.Added;
        }

        /// <summary>
        /// Writes one node and then its subtree, in the field order ReadChangedNode expects; the
        /// type is encoded into the stored name.
        /// </summary>
        static void WriteChangedNode(
            PlasticBinaryWriter writer, TreeChangedNode node, IList seids, byte version, Options options)
        {
            NodeType type = StorableNodeTranslator.GetNodeTypeFromNode(node);
            string name = StorableNodeTranslator.GetStorableName(node.Name, type);

            writer.WriteString(name);

            if (AreFsProtectionsNeeded(options))
                writer.WriteInt32(node.ItemFSProtection);

            if (IsReplacedFsProtectionNeeded(options))
                writer.WriteInt32(node.ReplacedFsProtection);

            writer.WriteBool(node.CheckedOut);
            // Status is narrowed to a byte but written as an Int16, which is the width
            // ReadChangedNode reads.
            writer.WriteInt16((byte)node.Status);

            WriteRevisionInfoForVersion(writer, node.RevInfo, seids, version);

            WriteExtraData(writer, node, type, options);

            // Replaced event (when Merged event is processed)
            bool bHasReplaced = (node.ReplacedRevInfo != null);
            writer.WriteBool(bHasReplaced);
            if (bHasReplaced)
            {
                WriteRevisionInfoForVersion(writer, node.ReplacedRevInfo, seids, version);
            }

            // A null Children list is written as zero children, the same as an empty list.
            if (node.Children == null)
            {
                writer.WriteUInt32(0);
                return;
            }

            writer.WriteUInt32((uint)node.ChildrenCount);

            foreach (TreeChangedNode child in node.Children)
                WriteChangedNode(writer, child, seids, version, options);
        }

        static void WriteExtraData(
            PlasticBinaryWriter writer,
            TreeChangedNode node,
            NodeType type,
            Options options)
        {
            if (type == NodeType.Normal)
                return;

            WriteXlink(writer, node.ClientXLink, options);
        }

        /// <summary>
        /// Pre-order walk collecting owners: each node's revision owner, then its replaced
        /// revision's owner, then its children, so indexes follow first appearance. For example, a
        /// root owned by A, a child owned by B and a grandchild owned by A give [A, B].
        /// </summary>
        static void WalkTree(TreeChangedNode node, List<SEID> seids)
        {
            if (node.RevInfo != null)
                AddSeid(seids, node.RevInfo.Owner);

            if (node.ReplacedRevInfo != null)
                AddSeid(seids, node.ReplacedRevInfo.Owner);

            if (node.Children == null)
                return;

            foreach (TreeChangedNode child in node.Children)
                WalkTree(child, seids);
        }

        /// <summary>
        /// Null owners are skipped, and Contains keeps each owner once, using SEID equality.
        /// </summary>
        static void AddSeid(IList seids, SEID seid)
        {
            if (seid == null)
                return;

            if (!seids.Contains(seid))
            {
                seids.Add(seid);
            }
        }

        /// <summary>
        /// Writes the xlink's GUID, name, changeset GUID and id, root, repository server and name,
        /// and the two relative flags. Rules are appended only when the version supports them.
        /// </summary>
        static void WriteXlink(
            PlasticBinaryWriter writer,
            ClientXlink xlink,
            Options options)
        {
            SerializedObjectManager.SerializeGUID(xlink.GUID, writer);
            writer.WriteString(xlink.Name);
            SerializedObjectManager.SerializeGUID(xlink.ChangesetGuid, writer);
            writer.WriteInt64(xlink.ChangesetId);
            writer.WriteString(xlink.Root);
            writer.WriteString(xlink.RepSpec.Server);
            writer.WriteString(xlink.RepSpec.Name);
            writer.WriteBool(xlink.RelativeRepository);
            writer.WriteBool(xlink.RelativeServer);

            if (!AreXlinkExpansionRulesNeeded(options))
                return;

            TreeXlinkExpansionRules.Write(writer, xlink.ExpansionRules);
        }

        /// <summary>
        /// Version 10 uses the V10 layout. Any other version uses the wide layout, with two-part
        /// repository ids from version 5 up; for example, version 4 reads a single Int64 repository
        /// id.
        /// </summary>
        static RevisionInfo ReadRevisionInfoForVersion(
            PlasticBinaryReader reader,
            IWorkspaceRevisionInfoCache cache,
            RepositorySpec repSpec, IList seids, byte version)
        {
            if (version == CHG_TREE_VERSION_10)
                return RevisionInfoDataStore.ReadRevisionInfoV10(
                    reader, cache, repSpec, seids);


            return RevisionInfoDataStore.ReadRevisionInfoV8AndPrevious(
                reader, cache, repSpec, seids, (version >= REPOSITORY_MODULES_UPGRADE));
        }

        static void WriteRevisionInfoForVersion(
            PlasticBinaryWriter writer,
            RevisionInfo revInfo,
            IList seids, byte version)
        {
            if (version == CHG_TREE_VERSION_10)
            {
                RevisionInfoDataStore.WriteRevisionInfoV10(
                    writer, revInfo, seids);
                return;
            }

            RevisionInfoDataStore.WriteRevisionInfoV8AndPrevious(
                writer, revInfo, seids, (version >= REPOSITORY_MODULES_UPGRADE));
        }

        /// <summary>
        /// Builds the flags from version thresholds. For example, version 10 gives ChgFsProtections
        /// | XlinkExpansionRules | ReplacedFsProtection = 11, and version 5 gives ChgFsProtections
        /// | XlinkExpansionRules | FailWithTransformerRules = 7.
        /// </summary>
        static Options GetOptionsFromVersion(byte version)
        {
            Options result = Options.None;

            if (version >= CHG_FS_PROTECTIONS_UPGRADE)
                result |= Options.ChgFsProtections;

            if (version >= EXPANSION_RULES_UPGRADE)
                result |= Options.XlinkExpansionRules;

            if (version < NEW_MOUNT_POINT_ID_FORMAT_UPGRADE)
                result |= Options.FailWithTransformerRules;

            if (version >= REPLACED_FS_PROTECTION_UPGRADE)
                result |= Options.ReplacedFsProtection;

            return result;
        }

        /// <summary>
        /// Each of these helpers tests one flag, and the read and write paths both call it, so the
        /// two sides agree on whether a field is present.
        /// </summary>
        static bool AreFsProtectionsNeeded(Options options)
        {
            return (options & Options.ChgFsProtections) == Options.ChgFsProtections;
        }

        static bool IsReplacedFsProtectionNeeded(Options options)
        {
            return (options & Options.ReplacedFsProtection) == Options.ReplacedFsProtection;
        }

        static bool AreXlinkExpansionRulesNeeded(Options options)
        {
            return (options & Options.XlinkExpansionRules) == Options.XlinkExpansionRules;
        }

        /// <summary>
        /// Bit flags combined with |, so each member needs its own power-of-two value.
        /// </summary>
        [Flags]
        enum Options
        {
            None = 0,
            ChgFsProtections = 1,
            XlinkExpansionRules = 2,
            FailWithTransformerRules = 4,
            ReplacedFsProtection = 8
        }

        static readonly ILog mLog = LogManager.GetLogger("WorkspaceDataStore");
    }

    /// <summary>
    /// Serializes an xlink's expansion rules as an Int16 count followed by the branch GUID, target
    /// branch GUID and user-defined flag of each rule. A count of -1 stands for a null list, which
    /// is distinct from an empty one stored as 0.
    /// </summary>
    public static class TreeXlinkExpansionRules
    {
        public static IList<ExpansionRule> Read(PlasticBinaryReader reader)
        {
            // Any negative count reads back as null, not only -1.
            int rulesCount = reader.ReadInt16();
            if (rulesCount < 0)
                return null;

            IList<ExpansionRule> result = new List<ExpansionRule>(rulesCount);

            for (int i = 0; i < rulesCount; i++)
            {
                ExpansionRule expansionRule = new ExpansionRule();
                expansionRule.Branch = SerializedObjectManager.DeserializeGUID(reader);
                expansionRule.TargetBranch = SerializedObjectManager.DeserializeGUID(reader);
                expansionRule.bIsUserDefined = reader.ReadBoolean();

                result.Add(expansionRule);
            }
            return result;
        }

        public static void Write(PlasticBinaryWriter writer, IList<ExpansionRule> rules)
        {
            if (rules == null)
            {
                writer.WriteInt16(-1);
                return;
            }

            writer.WriteInt16((short)rules.Count);

            foreach (ExpansionRule rule in rules)
            {
                SerializedObjectManager.SerializeGUID(rule.Branch, writer);
                SerializedObjectManager.SerializeGUID(rule.TargetBranch, writer);
                writer.WriteBool(rule.bIsUserDefined);
            }
        }
    }
}
