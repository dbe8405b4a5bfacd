/*
 * Carries an array of trigger infos behind a version byte from 0 to 2. Both directions pass the
 * shared serializer the same two flags derived from Version: one is true only for version 0, the
 * other from version 2 on. Sender and reader must therefore agree on the version to agree on the
 * layout.
 */
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class TriggerInfoArrayResponseMessage :
        INetworkMessage
    {
        public byte Version = 2;
        public Codice.CM.Common.TriggerInfo[] TriggerArray;

        /************************************************************************
         *                  Serialization - Deserialization 
         ************************************************************************/
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            TriggerHandlerMessagesSerialization.SerializeTriggerInfoArray(TriggerArray,
                writer, Version == 0, Version > 1);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            TriggerArray = TriggerHandlerMessagesSerialization.DeserializeTriggerInfoArray(reader,
                Version == 0, Version > 1);
        }
    }
}
