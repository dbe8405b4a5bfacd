/*
 * A protocol message writes itself to a PlasticBinaryWriter and reads itself back from a
 * PlasticBinaryReader.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public interface INetworkMessage
    {
        void Serialize(PlasticBinaryWriter writer);
        void Deserialize(PlasticBinaryReader reader);
    }
}
