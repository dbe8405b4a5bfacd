/*
 * Answers with a single Int32 maximum package version after a version-zero header, and reads it
 * back in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class MaxPackageVersionSupportedResponseMessage : INetworkMessage
    {
        /// <summary>
        /// Sent as a 32-bit integer, the same width as MaxPackageVersionSupported in the package
        /// request.
        /// </summary>
        public int MaxPackageVersion;

        public byte Version = (byte)MethodVersionVersion.Zero;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt32(MaxPackageVersion);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            MaxPackageVersion = reader.ReadInt32();
        }
    }
}
