/*
 * Carries one annotate node in a response: a version byte goes first, then the node through the
 * shared annotate serializer. Deserialize reads the version back, checking it against the range 0
 * to 3. It then passes the same switches the sender used to the deserializer: a bool that is true
 * from version 1, and hash flags from GetHashInfoOptions. Both sides derive every format choice
 * from that one byte.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class AnnotateNodeResponseMessage : INetworkMessage
    {
        internal Codice.CM.Common.AnnotateNode Node;
        /// <summary>
        /// Defaults to 3, the newest layout; set a lower value before Serialize to write the layout
        /// an older peer reads.
        /// </summary>
        internal byte Version = 3;

        internal const byte XXHASH128_SUPPORT_VERSION = 2;
        internal const byte SHA256_SUPPORT_VERSION = 3;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            Serialization.ItemHandlerMessagesSerialization.Annotate.SerializeAnnotateNode(
                Node, Version >= 1, GetHashInfoOptions(Version), writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 3);

            Node = Serialization.ItemHandlerMessagesSerialization.Annotate.DeserializeAnnotateNode(
                    Version >= 1, GetHashInfoOptions(Version), reader);
        }

        /// <summary>
        /// Builds the hash flags from the version: UseBinary from 1, FailIfXxHash128OrNewer below 2
        /// and FailIfSha256OrNewer below 3. For example, version 2 gives UseBinary |
        /// FailIfSha256OrNewer, and version 0 gives only the two Fail flags.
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
