/*
 * Returns a single revision info whose hash encoding follows the version. GetHashInfoOptions
 * computes the flags, and both directions pass the same ones to ObjectSerialization.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class RevisionInfoResponseMessage : INetworkMessage
    {
        public RevisionInfoResponseMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectSerialization.SerializeSingleRevisionInfo(
                RevisionInfo,
                GetHashInfoOptions(Version),
                writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Versions 0 through 3 are accepted. The version must be read first because it decides
            // the flags used for the record.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 3);

            RevisionInfo = ObjectSerialization.DeserializeSingleRevisionInfo(
                GetHashInfoOptions(Version), reader);
        }

        internal const byte XXHASH128_SUPPORT_VERSION = 2;
        internal const byte SHA256_SUPPORT_VERSION = 3;

        internal byte Version = 3;

        internal RevisionInfo RevisionInfo;

        /// <summary>
        /// For example, version 0 yields FailIfXxHash128OrNewer and FailIfSha256OrNewer without
        /// UseBinary, version 2 yields UseBinary and FailIfSha256OrNewer, and version 3 yields
        /// UseBinary alone.
        /// </summary>
        static SerializeHashInfo.Options GetHashInfoOptions(byte version)
        {
            SerializeHashInfo.Options result = SerializeHashInfo.Options.None;

            if (version >= 1)
                result |= SerializeHashInfo.Options.UseBinary;

            if (version < XXHASH128_SUPPORT_VERSION)
                result |= SerializeHashInfo.Options.FailIfXxHash128OrNewer;

            if (version < SHA256_SUPPORT_VERSION)
                result |= SerializeHashInfo.Options.FailIfSha256OrNewer;

            return result;
        }
    }
}
