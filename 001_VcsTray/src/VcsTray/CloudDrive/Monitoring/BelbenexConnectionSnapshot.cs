/*
 * Holds a read-only record of a cloud-drive workspace's connection state: identity, paths, target
 * server and repository, and file stamps (time ticks and size) of several metadata files. Store
 * persists one such record as a binary file in the workspace config directory. Save deletes every
 * file matching the prefix before writing a new one named by the snapshot's Id, and Read and
 * Delete act only when exactly one matching file exists. SaveToFile and ReadFromFile depend on the
 * same field order, and a leading version byte lets ReadFromFile reject newer formats and fill in
 * the stamp that version 0 files lack.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.CM.WorkspaceServer;
using Codice.Client.Common;
using Codice.Utils;

namespace VcsTray.CloudDrive.Monitoring
{
    /// <summary>
    /// Every field is readonly and set only by the constructor, so a snapshot never changes after
    /// creation; a new state needs a new instance.
    /// </summary>
    internal class BelbenexConnectionSnapshot
    {
        internal readonly Guid Id;
        internal readonly string Name;
        internal readonly string Path;
        internal readonly FileStamp WorkspaceFileStamp;
        internal readonly string TargetServer;
        internal readonly RepId TargetRepId;
        internal readonly int TargetId;
        internal readonly BelbenexConnectionTargetType TargetType;
        internal readonly FileStamp SelectorFileStamp;
        internal readonly int MetadataId;
        internal readonly FileStamp TreeFileStamp;
        internal readonly FileStamp FullyCheckedDirectoriesFileStamp;

        internal BelbenexConnectionSnapshot(
            Guid id,
            string name,
            string path,
            FileStamp workspaceFileStamp,
            string targetServer,
            RepId targetRepId,
            int targetId,
            BelbenexConnectionTargetType targetType,
            FileStamp selectorFileStamp,
            int metadataId,
            FileStamp treeFileStamp,
            FileStamp fullyCheckedDirectoriesFileStamp)
        {
            Id = id;
            Name = name;
            Path = path;
            WorkspaceFileStamp = workspaceFileStamp;
            TargetServer = targetServer;
            TargetRepId = targetRepId;
            TargetId = targetId;
            TargetType = targetType;
            SelectorFileStamp = selectorFileStamp;
            MetadataId = metadataId;
            TreeFileStamp = treeFileStamp;
            FullyCheckedDirectoriesFileStamp = fullyCheckedDirectoriesFileStamp;
        }

        internal static class Store
        {
            /// <summary>
            /// Files are matched by this prefix plus a wildcard, so the suffix written by Save
            /// plays no part when reading: any file starting with the prefix counts as a snapshot.
            /// </summary>
            internal const string BELBENEX_CONNECTION_SNAPSHOT_FILE_PREFIX = "uvcsconnectionsnapshot.";

            /// <summary>
            /// Does nothing when the config directory holds zero snapshot files or several, because
            /// TryGetSnapshotFile rejects both cases.
            /// </summary>
            internal static void Delete(WorkspaceInfo cloudDriveWk)
            {
                if (!TryGetSnapshotFile(cloudDriveWk, out string snapshotFile))
                    return;

                File.Delete(snapshotFile);
            }

            /// <summary>
            /// Returns null when there is not exactly one snapshot file; ReadFromFile also yields
            /// null for a missing file or a version newer than VERSION.
            /// </summary>
            internal static BelbenexConnectionSnapshot Read(WorkspaceInfo cloudDriveWk)
            {
                if (!TryGetSnapshotFile(cloudDriveWk, out string snapshotFile))
                    return null;

                return ReadFromFile(snapshotFile);
            }

            /// <summary>
            /// Replaces any snapshot file of the workspace, so exactly one stays.
            /// </summary>
            internal static void Save(
                WorkspaceInfo cloudDriveWk, BelbenexConnectionSnapshot snapshot)
            {
                string configPath = WorkspaceConfigFile.GetWkConfigPath(cloudDriveWk);

                // Every earlier snapshot is removed first so that TryGetSnapshotFile later finds
                // exactly one file; a leftover file with a different Id would otherwise make Read
                // return null.
                foreach (string oldSnapshot in Directory.GetFiles(
                    configPath, $"{BELBENEX_CONNECTION_SNAPSHOT_FILE_PREFIX}*"))
                {
                    File.Delete(oldSnapshot);
                }

                SaveToFile(snapshot, System.IO.Path.Combine(
                    configPath, BELBENEX_CONNECTION_SNAPSHOT_FILE_PREFIX + snapshot.Id));
            }

            internal static void SaveToFile(
                BelbenexConnectionSnapshot snapshot,
                string path)
            {
                // FileMode.Create truncates any file already at the path, so rewriting never
                // leaves stale trailing bytes.
                using (var stream = new FileStream(path, FileMode.Create))
                using (var writer = new BinaryWriter(stream))
                {
                    // The version byte comes first, and every later field follows in exactly the
                    // order ReadFromFile reads it. Strings carry BinaryWriter's length prefix, and
                    // the other fields have fixed sizes with no separators.
                    writer.Write(VERSION);

                    WriteGuid(snapshot.Id, writer);

                    writer.Write(snapshot.Name);

                    writer.Write(snapshot.Path);

                    WriteFileStamp(snapshot.WorkspaceFileStamp, writer);

                    writer.Write(snapshot.TargetServer);

                    WriteRepId(snapshot.TargetRepId, writer);

                    writer.Write(snapshot.TargetId);

                    // Stored as a single byte, so only enum values from 0 to 255 round-trip.
                    writer.Write((byte)snapshot.TargetType);

                    WriteFileStamp(snapshot.SelectorFileStamp, writer);

                    writer.Write(snapshot.MetadataId);

                    WriteFileStamp(snapshot.TreeFileStamp, writer);

                    WriteFileStamp(snapshot.FullyCheckedDirectoriesFileStamp, writer);
                }
            }

            internal static BelbenexConnectionSnapshot ReadFromFile(string path)
            {
                if (!File.Exists(path))
                    return null;

                using (var stream = new FileStream(path, FileMode.Open))
                using (var reader = new BinaryReader(stream))
                {
                    byte version = reader.ReadByte();

                    // A newer format is ignored rather than misread: a file with version 2 returns
                    // null here, while versions 0 and 1 are parsed.
                    if (version > VERSION)
                        return null;

                    // C# evaluates arguments left to right, so reading the stream inline in this
                    // call follows the write order. Version 0 files end after the tree stamp, so
                    // for them the last stamp is a default FileStamp and nothing more is read.
                    return new BelbenexConnectionSnapshot(
                        ReadGuid(reader),
                        reader.ReadString(),
                        reader.ReadString(),
                        ReadFileStamp(reader),
                        reader.ReadString(),
                        ReadRepId(reader),
                        reader.ReadInt32(),
                        (BelbenexConnectionTargetType)reader.ReadByte(),
                        ReadFileStamp(reader),
                        reader.ReadInt32(),
                        ReadFileStamp(reader),
                        version == 0 ? new FileStamp() : ReadFileStamp(reader));
                }
            }

            static void WriteGuid(Guid guid, BinaryWriter writer)
            {
                // Guid.ToByteArray yields 16 bytes, which matches the GUID_SIZE count that
                // ReadGuid reads back.
                writer.Write(guid.ToByteArray());
            }

            static Guid ReadGuid(BinaryReader reader)
            {
                return new Guid(reader.ReadBytes(GUID_SIZE));
            }

            static void WriteFileStamp(FileStamp fileStamp, BinaryWriter writer)
            {
                writer.Write(fileStamp.TimeTicks);
                writer.Write(fileStamp.Size);
            }

            static FileStamp ReadFileStamp(BinaryReader reader)
            {
                return new FileStamp(reader.ReadInt64(), reader.ReadInt64());
            }

            static void WriteRepId(RepId repId, BinaryWriter writer)
            {
                writer.Write(repId.Id);
                writer.Write(repId.DeprecatedModuleId);
            }

            static RepId ReadRepId(BinaryReader reader)
            {
                return new RepId(reader.ReadUInt32(), reader.ReadUInt32());
            }

            static bool TryGetSnapshotFile(WorkspaceInfo cloudDriveWk, out string snapshotFile)
            {
                snapshotFile = null;

                string[] snapshots = Directory.GetFiles(
                    WorkspaceConfigFile.GetWkConfigPath(cloudDriveWk),
                    $"{BELBENEX_CONNECTION_SNAPSHOT_FILE_PREFIX}*");

                // Zero files and more than one file are both treated as having no snapshot.
                if (snapshots.Length != 1)
                    return false;

                snapshotFile = snapshots[0];
                return true;
            }

            const byte VERSION = 1;
            const int GUID_SIZE = 16;
        }
    }
}
