/*
 * Carries a merge result under versions 0 to 4. The version gives SerializeMergeResult two bool
 * switches, true from 1 and from 2, plus the hash flags, and both directions pass them in the same
 * order. Here UseBinary starts at version 2, xxHash128 is allowed from 3 and SHA-256 from 4.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class MergeResultResponseMessage : INetworkMessage
    {
        internal MergeResult MergeResult;
        internal byte Version = 4;

        internal const byte XXHASH128_SUPPORT_VERSION = 3;
        internal const byte SHA256_SUPPORT_VERSION = 4;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializeMergeResult.Serialize(MergeResult,
                Version >= 1, Version >= 2, GetHashInfoOptions(Version),  writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 4);

            MergeResult = SerializeMergeResult.Deserialize(Version >= 1, Version >= 2,
                GetHashInfoOptions(Version), reader);
        }

        /// <summary>
        /// Example: version 1 gives both Fail flags without UseBinary. Version 2 gives UseBinary
        /// plus both Fail flags, and version 3 gives UseBinary | FailIfSha256OrNewer.
        /// </summary>
        static SerializeHashInfo.Options GetHashInfoOptions(byte version)
        {
            SerializeHashInfo.Options result = SerializeHashInfo.Options.None;

            if (version >= 2)
                result |= SerializeHashInfo.Options.UseBinary;

            if (version < XXHASH128_SUPPORT_VERSION)
                result |= SerializeHashInfo.Options.FailIfXxHash128OrNewer;

            if (version < SHA256_SUPPORT_VERSION)
                result |= SerializeHashInfo.Options.FailIfSha256OrNewer;

            return result;
        }
    }
}
