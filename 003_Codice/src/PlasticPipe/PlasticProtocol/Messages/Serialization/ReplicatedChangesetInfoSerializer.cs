/*
 * Writes one replicated changeset as the base changeset info, then its parent GUID, then a SEID
 * table gathered while writing it; Deserialize reads the same three parts and rebuilds a
 * ReplicatedChangesetInfo. The SEID dictionary is created per call, so every changeset carries its
 * own table.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public class ReplicatedChangesetInfoSerializer
    {
        public static void Serialize(
            PlasticBinaryWriter writer,
            ReplicatedChangesetInfo replCsetInfo)
        {
            System.Collections.Generic.Dictionary<SEID, short> SeidsCache =
                new System.Collections.Generic.Dictionary<SEID, short>();

            SerializedObjectManager som =
                new SerializedObjectManager(SeidsCache, true, true);

            som.SerializeChangesetInfo(replCsetInfo, writer);

            // With a null changeset nothing follows the changeset info; Deserialize returns null
            // at the same point when the read object is not a ChangesetInfo, so neither the GUID
            // nor the table is read.
            if (replCsetInfo == null)
                return;

            SerializedObjectManager.SerializeGUID(
                replCsetInfo.ParentGUID, writer);

            SerializeSeids.SerializeSeidIndexCache(SeidsCache, writer);
        }

        public static ReplicatedChangesetInfo Deserialize(
            PlasticBinaryReader reader)
        {
            SerializedObjectManager som =
                new SerializedObjectManager(null, true, true);

            ChangesetInfo csetInfo = som.DeserializeChangesetInfo(
                reader) as ChangesetInfo;

            if (csetInfo == null)
                return null;

            // The deserializer yields a base ChangesetInfo, so its fields are copied one by one
            // into a new ReplicatedChangesetInfo.
            ReplicatedChangesetInfo replChangesetInfo =
                new ReplicatedChangesetInfo();

            replChangesetInfo.Comment = csetInfo.Comment;
            replChangesetInfo.Id = csetInfo.Id;
            replChangesetInfo.Owner = csetInfo.Owner;
            replChangesetInfo.RepId = csetInfo.RepId;
            replChangesetInfo.UtcTimeStamp = csetInfo.UtcTimeStamp;
            replChangesetInfo.GUID = csetInfo.GUID;
            replChangesetInfo.ChangesetId = csetInfo.ChangesetId;
            replChangesetInfo.BranchId = csetInfo.BranchId;
            replChangesetInfo.RootRevId = csetInfo.RootRevId;
            replChangesetInfo.ParentId = csetInfo.ParentId;
            replChangesetInfo.bIsComplete = csetInfo.bIsComplete;
            replChangesetInfo.ParentGUID = SerializedObjectManager.DeserializeGUID(reader);

            SEID[] SEIDs = SerializeSeids.DeserializeSeidArray(reader);

            // Owner is resolved last because the SEID table comes after the GUID in the stream;
            // the value read with the changeset is passed with that table to ResolveSeidField and
            // replaced by the result.
            replChangesetInfo.Owner =
                SerializeSeids.ResolveSeidField(replChangesetInfo.Owner, SEIDs);

            return replChangesetInfo;
        }
    }
}
