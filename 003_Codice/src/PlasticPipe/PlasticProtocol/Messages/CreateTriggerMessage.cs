/*
 * Sends a TriggerInfo to be created and, from version two on, the highest response version the
 * sender accepts. TriggerHandlerMessagesSerialization chooses the trigger encoding from two flags
 * derived from Version, and both sides pass the same flags.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

using TriggerHandlerMessagesSerialization = PlasticPipe.PlasticProtocol.Messages.Serialization.TriggerHandlerMessagesSerialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateTriggerMessage : INetworkMessage
    {
        public TriggerInfo Trigger;
        public byte Version = (byte)VersionNumber.TWO;
        public byte MaxResponseVersion = (byte)VersionNumber.TWO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The first flag is true only for version zero and the second only for version two, so
            // version one passes false for both.
            TriggerHandlerMessagesSerialization.SerializeTriggerInfo(
                Trigger, writer, Version == (byte)VersionNumber.ZERO, Version > (byte)VersionNumber.ONE);
            // Versions zero and one end right after the trigger.
            if (Version < (byte)VersionNumber.TWO)
                return;
            writer.WriteByte(MaxResponseVersion);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Accepts a version between the zero and two bounds passed here.
            Version = MethodVersion.DeserializeCheckVersion(reader, (byte)VersionNumber.ZERO, (byte)VersionNumber.TWO);
            Trigger = TriggerHandlerMessagesSerialization.DeserializeTriggerInfo(
                reader, Version == (byte)VersionNumber.ZERO, Version > (byte)VersionNumber.ONE);
            if (Version < (byte)VersionNumber.TWO)
            {
                // An older peer cannot state a maximum, so its own version is used. For example, a
                // version-one request yields MaxResponseVersion 1.
                MaxResponseVersion = Version;
                return;
            }

            MaxResponseVersion = reader.ReadByte();
        }
    }
}
