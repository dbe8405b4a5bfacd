/*
 * Carries one trigger info behind a version byte from 0 to 2 and hands the body to the shared
 * trigger serializer with two flags, Version == 0 and Version > 1. Deserialize reads the version
 * from the stream first, so the flags follow whatever version the sender wrote.
 */
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class TriggerInfoResponseMessage :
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
