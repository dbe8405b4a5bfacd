/*
 * Carries only a version byte; it is sent as 1, and both 0 and 1 are accepted when reading.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class KeepTransactionAliveMessage : INetworkMessage
    {
        public byte Version = 1;

        public KeepTransactionAliveMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Any other byte throws MethodVersionNotSupportedException with the range 0 to 1.
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);            
        }
    }
}
