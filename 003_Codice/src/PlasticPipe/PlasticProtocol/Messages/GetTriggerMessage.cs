/*
 * Asks for the trigger at a given position for a trigger type and event. From version two on, it
 * also carries a repository type and the highest response version accepted. Version zero converts
 * the trigger type through TriggerTypeConverter in both directions, so older peers see their own
 * numbering, while later versions write the enum value as is.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetTriggerMessage : INetworkMessage
    {
        public EnumTriggerType TriggerType;
        public EnumTriggerEventType TriggerSubtype;
        public int Position;
        public RepositoryType RepositoryType = RepositoryType.VCS;
        public byte Version = (byte)VersionNumber.TWO;
        public byte MaxResponseVersion = (byte)VersionNumber.TWO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // Only version zero converts the type with ConvertFrom5_4_To_5_0. Deserialize applies
            // the reverse conversion for the same version.
            if (Version == (byte)VersionNumber.ZERO)
                writer.WriteInt32(TriggerHandlerMessagesSerialization.TriggerTypeConverter.ConvertFrom5_4_To_5_0(
                    TriggerType));
            else 
                writer.WriteInt32((int)TriggerType);
            writer.WriteInt32((int)TriggerSubtype);
            writer.WriteInt32(Position);
            // Versions zero and one stop here, without a repository type or a maximum response
            // version.
            if (Version < (byte)VersionNumber.TWO)
                return;
            writer.WriteByte((byte)RepositoryType);
            writer.WriteByte(MaxResponseVersion);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version must be read first, because it decides how the next Int32 is turned into
            // a trigger type.
            Version = MethodVersion.DeserializeCheckVersion(reader, (byte)VersionNumber.ZERO, (byte)VersionNumber.TWO);
            int value = reader.ReadInt32();
            if (Version == (byte)VersionNumber.ZERO)
                TriggerType = TriggerHandlerMessagesSerialization.TriggerTypeConverter.ConvertFrom5_0_To_5_4(value);
            else 
                TriggerType = (EnumTriggerType)value;
            TriggerSubtype = (EnumTriggerEventType)reader.ReadInt32();
            Position = reader.ReadInt32();
            // For older peers the fields they cannot send are filled with defaults: repository
            // type VCS, and MaxResponseVersion equal to their version. For example, a version-one
            // request yields 1.
            if (Version < (byte)VersionNumber.TWO)
            {
                RepositoryType = RepositoryType.VCS;
                MaxResponseVersion = Version;
                return;
            }

            RepositoryType = (RepositoryType)reader.ReadByte();
            MaxResponseVersion = reader.ReadByte();
        }
    }
}
