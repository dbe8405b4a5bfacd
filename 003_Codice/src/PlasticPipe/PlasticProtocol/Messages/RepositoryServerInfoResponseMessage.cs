/*
 * Returns repository server information: the version followed by a record encoded by the shared
 * object helper.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class RepositoryServerInfoResponseMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeRepositoryServerInfo(RepServerInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepServerInfo = ObjectSerialization.DeserializeRepositoryServerInfo(reader);
        }
        /// <summary>
        /// Its layout is defined by the shared helper; both methods call the matching pair.
        /// </summary>
        public RepositoryServerInfo RepServerInfo;
        public byte Version = 0;
    }
}
