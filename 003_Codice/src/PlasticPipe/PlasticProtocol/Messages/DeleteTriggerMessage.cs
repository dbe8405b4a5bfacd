/*
 * Identifies a trigger to delete by sending a whole TriggerInfo. It uses the same version-derived
 * encoding flags as CreateTriggerMessage but carries no MaxResponseVersion, so every version ends
 * right after the trigger.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

using TriggerHandlerMessagesSerialization = PlasticPipe.PlasticProtocol.Messages.Serialization.TriggerHandlerMessagesSerialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DeleteTriggerMessage : PlasticPipe.PlasticProtocol.Messages.INetworkMessage
    {
        public TriggerInfo Trigger;
        public byte Version = (byte)VersionNumber.TWO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The flags per version are: zero gives (true, false), one gives (false, false) and
            // two gives (false, true).
            TriggerHandlerMessagesSerialization.SerializeTriggerInfo(
                Trigger, writer, Version == (byte)VersionNumber.ZERO, Version > (byte)VersionNumber.ONE);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version read here decides which flags parse the trigger, so it must come before
            // it.
            Version = MethodVersion.DeserializeCheckVersion(reader, (byte)VersionNumber.ZERO, (byte)VersionNumber.TWO);
            Trigger = TriggerHandlerMessagesSerialization.DeserializeTriggerInfo(
                reader, Version == (byte)VersionNumber.ZERO, Version > (byte)VersionNumber.ONE);
        }
    }
}
