/*
 * Sends one check-in result whose hash encoding depends on the version. GetHashInfoOptions turns
 * the version into flags, and Serialize and Deserialize both pass those flags plus a version-1
 * switch, so the two sides stay in step.
 */
using PlasticPipe.PlasticProtocol.Messages.Serialization;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class CheckInResultResponseMessage : INetworkMessage
    {
        public CheckInResultResponseMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ItemHandlerMessagesSerialization.Checkin.SerializeCheckInResult(
                CheckInResult,
                Version >= 1,
                GetHashInfoOptions(Version),
                writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Versions 0 through 3 are accepted, and the version read here drives both options
            // passed to the check-in deserializer.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 3);

            CheckInResult = ItemHandlerMessagesSerialization.Checkin
                .DeserializeCheckInResult(Version >= 1, GetHashInfoOptions(Version), reader);
        }

        internal const byte XXHASH128_SUPPORT_VERSION = 2;
        internal const byte SHA256_SUPPORT_VERSION = 3;

        internal byte Version = 3;

        internal CheckInResult CheckInResult;

        /// <summary>
        /// Builds the hash flags from the version. Version 0 gives only FailIfXxHash128OrNewer and
        /// FailIfSha256OrNewer, version 2 gives UseBinary plus FailIfSha256OrNewer, and version 3
        /// gives UseBinary alone.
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
