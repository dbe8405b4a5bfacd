/*
 * Carries a versioned request for the triggers of one type and event subtype. Serialize and
 * Deserialize mirror each other: the version byte, the trigger type as a 32-bit int, the subtype
 * as a 32-bit int, then from version 2 the repository type and response-version bytes. Version 0
 * exchanges the trigger type in another numbering, which TriggerTypeConverter translates in both
 * directions.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetTriggerListMessage :
        INetworkMessage
    {
        public byte Version = 2;
        public EnumTriggerType TriggerType;
        public EnumTriggerEventType TriggerSubtype;
        public RepositoryType RepositoryType = RepositoryType.VCS;
        public byte MaxResponseVersion = 2;

        /************************************************************************
         *                  Serialization - Deserialization 
         ************************************************************************/
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Only a version 0 peer gets the type translated by ConvertFrom5_4_To_5_0; versions 1
            // and 2 send the enum value as it is.
            if (Version == 0)
                writer.WriteInt32(TriggerHandlerMessagesSerialization.TriggerTypeConverter.ConvertFrom5_4_To_5_0(TriggerType));
            else
                writer.WriteInt32((int)TriggerType);

            writer.WriteInt32((int)TriggerSubtype);

            if (Version < 2)
                return;

            writer.WriteByte((byte)RepositoryType);
            writer.WriteByte(MaxResponseVersion);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            int triggerRead = reader.ReadInt32();

            // This translation has to undo the one in Serialize, or a version 0 round trip would
            // change the trigger type.
            if (Version == 0)
                TriggerType = TriggerHandlerMessagesSerialization.TriggerTypeConverter.ConvertFrom5_0_To_5_4(triggerRead);
            else
                TriggerType = (EnumTriggerType)triggerRead;

            TriggerSubtype = (EnumTriggerEventType)reader.ReadInt32();

            if (Version < 2)
            {
                // Versions 0 and 1 carry no repository type, so VCS is assumed and
                // MaxResponseVersion copies the version that was read.
                RepositoryType = RepositoryType.VCS;
                MaxResponseVersion = Version;
                return;
            }

            RepositoryType = (RepositoryType)reader.ReadByte();
            MaxResponseVersion = reader.ReadByte();
        }
    }
}
