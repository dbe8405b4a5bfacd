/*
 * Carries optional selector content. After the version comes a bool that is true when content
 * follows, then the content through a SerializedSelectorContent helper built with the binary
 * switch and version-based hash flags. Deserialize builds the same helper with null data, has it
 * read, and takes the result from Data. When the bool is false, SelectorContent keeps its prior
 * value.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class SerializedSelectorContentResponseMessage : INetworkMessage
    {
        internal SelectorContent SelectorContent;
        internal byte Version = 3;

        internal const byte XXHASH128_SUPPORT_VERSION = 2;
        internal const byte SHA256_SUPPORT_VERSION = 3;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // True means content follows; a null SelectorContent writes only this false byte after
            // the version.
            writer.WriteBool(SelectorContent != null);

            if (SelectorContent == null)
                return;

            SerializedSelectorContent serializer = 
                new SerializedSelectorContent(
                    SelectorContent, Version >= 1, GetHashInfoOptions(Version));
            serializer.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 3);

            if (!reader.ReadBoolean())
                return;

            // The helper starts with null data and is filled by its own Deserialize, so Data must
            // be read only after that call.
            SerializedSelectorContent serializer =
                new SerializedSelectorContent(
                    null, Version >= 1, GetHashInfoOptions(Version));
            serializer.Deserialize(reader);
            SelectorContent = serializer.Data;
        }

        /// <summary>
        /// Example: version 0 gives both Fail flags without UseBinary. Version 2 gives UseBinary |
        /// FailIfSha256OrNewer.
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
