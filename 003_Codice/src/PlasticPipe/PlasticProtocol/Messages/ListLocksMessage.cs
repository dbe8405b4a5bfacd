/*
 * Requests a list of locks, with a field layout that grows by version: 0 sends nothing after the
 * version, 1 adds RepId, 2 adds the Options byte, 3 adds WorkingBranchId, and 4 puts a
 * MaxResponseVersion byte right after the version. Deserialize follows the same ladder and gives
 * fields an older sender did not send fixed defaults.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    using Codice.CM.Common;

    using PlasticPipe.PlasticProtocol.Messages.Serialization;

    public class ListLocksMessage : INetworkMessage
    {
        public RepId RepId;
        public ListLockOptions Options;

        public byte Version = 4;
        /// <summary>
        /// Only written when Version is 4 or more; when reading an older message it is set to 0.
        /// </summary>
        public byte MaxResponseVersion = 3;
        public long WorkingBranchId = -1;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (Version >= 4)
                writer.WriteByte(MaxResponseVersion);

            if (Version == 0)
                return;

            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(RepId, writer);

            if (Version == 1)
                return;

            // Options is narrowed to one byte, so its values must fit in 0 to 255 to round-trip.
            writer.WriteByte((byte)Options);

            if (Version == 2)
                return;

            writer.WriteInt64(WorkingBranchId);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            // Bounds 0 and 4 are passed, matching the highest layout this class writes.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 4);
            MaxResponseVersion =
                Version >= 4 ? reader.ReadByte() : (byte)(0);

            if (Version == 0)
            {
                RepId = RepId.Invalid;
                Options = ListLockOptions.OnlyLocked;
                WorkingBranchId = -1;
                return;
            }

            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);

            if (Version == 1)
            {
                Options = ListLockOptions.OnlyLocked;
                WorkingBranchId = -1;
                return;
            }

            Options = (ListLockOptions)reader.ReadByte();

            if (Version == 2)
            {
                WorkingBranchId = -1;
                return;
            }

            WorkingBranchId = reader.ReadInt64();
        }
    }
}
