/*
 * Transfers an array of history entries whose encoding depends on the version. Versions 1 and 2
 * each turn on a serializer switch, and GetHashInfoOptions picks the hash flags; both directions
 * pass identical values.
 */
using PlasticPipe.PlasticProtocol.Messages.Serialization;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class HistoryBaseArrayResponseMessage : INetworkMessage
    {
        public HistoryBaseArrayResponseMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ItemHandlerMessagesSerialization.History.SerializeHistoryBaseArray(
                History, Version >= 1, Version >= 2, GetHashInfoOptions(Version), writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Versions 0 through 4 are accepted, and the version read here drives all three
            // options used below.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 4);

            History = ItemHandlerMessagesSerialization.History.
                DeserializeHistoryBaseArray(
                    Version >= 1, Version >= 2, GetHashInfoOptions(Version), reader);
        }

        internal const byte XXHASH128_SUPPORT_VERSION = 3;
        internal const byte SHA256_SUPPORT_VERSION = 4;

        internal byte Version = 4;

        internal HistoryBase[] History;

        /// <summary>
        /// Binary hashes start at version 2 here rather than at 1. Version 1 gives only the two
        /// Fail flags, version 3 gives UseBinary plus FailIfSha256OrNewer, and version 4 gives
        /// UseBinary alone.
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
