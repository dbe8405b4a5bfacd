/*
 * Returns information about one repository. The version decides which encoding of the record is
 * used.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class RepositoryInfoResponseMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // A version above 0 is passed as a flag to the shared helper. Deserialize passes the
            // same flag, so both sides choose the same record layout.
            ObjectSerialization.SerializeRepositoryInfo(RepInfo, Version > 0, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            RepInfo = ObjectSerialization.DeserializeRepositoryInfo(Version > 0, reader);
        }
        public RepositoryInfo RepInfo;
        public byte Version = 0;
    }
}
