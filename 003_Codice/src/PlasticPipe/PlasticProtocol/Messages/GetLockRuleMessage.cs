/*
 * Sends a repository name after the version header; every accepted version, 0 through 2, uses the
 * same layout here.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class GetLockRuleMessage : INetworkMessage
    {
        public GetLockRuleMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteString(RepName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);
            RepName = reader.ReadString();
        }

        /// <summary>
        /// Defaults to 2, the highest version the reader accepts.
        /// </summary>
        internal byte Version = 2;
        internal string RepName;
    }
}
