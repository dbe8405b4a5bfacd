/*
 * Carries a merge-to result under versions 0 to 5. Three bool switches (true from version 1, 2 and
 * 3) and the hash flags go to the merge serializer and its deserializer in the same order. Here
 * UseBinary starts at 3, xxHash128 is allowed from 4 and SHA-256 from 5, so each threshold sits
 * higher than in smaller messages.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class MergeToResultResponseMessage : INetworkMessage
    {
        internal MergeToResult MergeToResult;
        /// <summary>
        /// Defaults to 5, the newest layout; a lower value selects the layout an older peer reads.
        /// </summary>
        internal byte Version = 5;

        internal const byte XXHASH128_SUPPORT_VERSION = 4;
        internal const byte SHA256_SUPPORT_VERSION = 5;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            Serialization.ItemHandlerMessagesSerialization.Merge.SerializeMergeToResult(
                MergeToResult, Version >= 1, Version >= 2, Version >= 3,
                GetHashInfoOptions(Version), writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 5);

            MergeToResult = Serialization.ItemHandlerMessagesSerialization.Merge.DeserializeMergeToResult(
                Version >= 1, Version >= 2, Version >= 3,
                GetHashInfoOptions(Version), reader);
        }

        /// <summary>
        /// Example: version 2 gives both Fail flags without UseBinary. Version 4 gives UseBinary |
        /// FailIfSha256OrNewer, and version 5 gives UseBinary alone.
        /// </summary>
        static SerializeHashInfo.Options GetHashInfoOptions(byte version)
        {
            SerializeHashInfo.Options result = SerializeHashInfo.Options.None;

            if (version >= 3)
                result |= SerializeHashInfo.Options.UseBinary;

            if (version < XXHASH128_SUPPORT_VERSION)
                result |= SerializeHashInfo.Options.FailIfXxHash128OrNewer;

            if (version < SHA256_SUPPORT_VERSION)
                result |= SerializeHashInfo.Options.FailIfSha256OrNewer;

            return result;
        }
    }
}
