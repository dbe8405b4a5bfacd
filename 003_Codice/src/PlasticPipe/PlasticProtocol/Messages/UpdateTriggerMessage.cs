/*
 * Sends one trigger info to update, with the same layout as TriggerInfoResponseMessage: a version
 * byte from 0 to 2, then the trigger body from the shared serializer. The flags Version == 0 and
 * Version > 1 pick the older body variants, and the version read sets them again on the receiving
 * side.
 */
using System;

using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UpdateTriggerMessage :
        INetworkMessage
    {
        public byte Version = 2;
        public Codice.CM.Common.TriggerInfo Trigger;

        /************************************************************************
         *                  Serialization - Deserialization 
         ************************************************************************/
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            TriggerHandlerMessagesSerialization.SerializeTriggerInfo(Trigger,
                writer, Version == 0, Version > 1);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            Trigger = TriggerHandlerMessagesSerialization.DeserializeTriggerInfo(reader,
                Version == 0, Version > 1);
        }
    }
}
