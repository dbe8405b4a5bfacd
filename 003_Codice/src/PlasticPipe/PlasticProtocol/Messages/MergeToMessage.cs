/*
 * Carries a merge-to request made of a merge source, a comment and a triggers GUID. Version 2
 * changes the merge source encoding, version 3 gives the GUID its own field after the comment, and
 * version 4 adds the response-version byte, item-name-only sources and binary hashes. Below
 * version 3, when SolveConflictsInServer is set, the GUID is packed into wkChanges as the two ids
 * of a dummy revision. Serialize sets wkChanges only for the write and clears it afterwards.
 * Deserialize pulls the GUID back out and clears wkChanges.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.Utils;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class MergeToMessage : INetworkMessage
    {
        internal MergeSource MergeSource;
        internal string Comment;
        internal Guid TriggersGuid;

        internal byte Version = 4;
        internal byte MaxResponseVersion = 5;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 4)
                writer.WriteByte(MaxResponseVersion);

            // Packing applies only to versions below 3 with a non-empty GUID and the server-side
            // conflict option set. In every other case wkChanges is not touched.
            bool tempHack = 
                Version < 3 &&
                TriggersGuid != Guid.Empty &&
                IsSolveConflictsInServerFlagSet(MergeSource.mergeOptions);

            if (tempHack)
            {
                StoreTriggerTransactionInMergeSource(TriggersGuid, MergeSource);
            }

            SerializeMergeSource.Serialize(
                MergeSource, 
                Version >= 2, 
                Version >= 4, 
                Version < 4 ? SerializeHashInfo.Options.None : SerializeHashInfo.Options.UseBinary,
                writer);

            // Sets wkChanges to null after the write. Whatever wkChanges held before the store is
            // not put back.
            if (tempHack)
                CleanTriggerTransactionFromMergeSource(MergeSource);

            writer.WriteString(Comment);

            if (Version < 3)
                return;

            SerializedObjectManager.SerializeGUID(TriggersGuid, writer);
        }

        static void StoreTriggerTransactionInMergeSource(Guid triggersGuid, MergeSource mergeSource)
        {
            var wkRevision = new RevisionInfo();
            // The GUID is split into two longs held in the revision's Id and ItemId.
            // GetTriggerTransactionFromMergeSource joins them back into a GUID.
            ConfigurationSection.GuidToLongs(triggersGuid, out wkRevision.Id, out wkRevision.ItemId);
            mergeSource.wkChanges = new ChangedNode("", wkRevision, TreeNodeStatus.Normal);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 4);
            // Versions 0 to 3 carry no response-version byte: 0 and 1 map to themselves, and 2 and
            // 3 map to 2. Version 4 reads the byte.
            MaxResponseVersion = Version switch
            {
                0 => 0,
                1 => 1,
                2 => 2,
                3 => 2,
                _ => reader.ReadByte()
            };

            bool issueLastByte = Version >= 2;
            bool onlyItemNames = Version >= 4;

            MergeSource = SerializeMergeSource.Deserialize(
                issueLastByte, 
                onlyItemNames,
                Version < 4 ? SerializeHashInfo.Options.None : SerializeHashInfo.Options.UseBinary,
                reader);

            // Recovers the GUID packed by an older sender. If the merge source has no wkChanges
            // revision, the result is Guid.Empty.
            if (Version < 3 && IsSolveConflictsInServerFlagSet(MergeSource.mergeOptions))
            {
                TriggersGuid = GetTriggerTransactionFromMergeSource(MergeSource);
                CleanTriggerTransactionFromMergeSource(MergeSource);
            }

            Comment = reader.ReadString();

            // From version 3, the GUID is read from its own field after the comment and replaces
            // any value recovered above.
            if (Version < 3)
                return;

            TriggersGuid = SerializedObjectManager.DeserializeGUID(reader);
        }

        static Guid GetTriggerTransactionFromMergeSource(MergeSource mergeSource)
        {
            // Returns Guid.Empty when the source, its wkChanges or the revision is null.
            if (mergeSource == null ||
                mergeSource.wkChanges == null ||
                mergeSource.wkChanges.RevInfo == null)
                return Guid.Empty;

            RevisionInfo wkRevision = mergeSource.wkChanges.RevInfo;
            return ConfigurationSection.GuidFromLongs(
                wkRevision.Id, wkRevision.ItemId);
        }

        static void CleanTriggerTransactionFromMergeSource(MergeSource mergeSource)
        {
            if (mergeSource == null)
                return;

            mergeSource.wkChanges = null;
        }

        bool IsSolveConflictsInServerFlagSet(MergeOptions options)
        {
            return ((options & MergeOptions.SolveConflictsInServer) == MergeOptions.SolveConflictsInServer);
        }
    }
}
