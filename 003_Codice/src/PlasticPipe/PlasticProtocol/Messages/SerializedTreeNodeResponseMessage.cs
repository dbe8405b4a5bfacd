/*
 * Carries a tree node under versions 0 to 3 through a SerializedTreeNode helper. There is no
 * presence flag, so TreeNode goes straight to the helper. Deserialize builds the helper with null
 * data, has it read, and takes the node from Data. Both sides must build the helper with the same
 * version-derived switches, or the payload will not line up.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class SerializedTreeNodeResponseMessage : INetworkMessage
    {
        internal Codice.CM.Common.Tree.TreeNode TreeNode;
        internal byte Version = 3;

        internal const byte XXHASH128_SUPPORT_VERSION = 2;
        internal const byte SHA256_SUPPORT_VERSION = 3;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The helper gets the node, a binary switch true from version 1, and hash flags for
            // this version.
            Codice.CM.Common.Serialization.SerializedTreeNode serializer =
                new Codice.CM.Common.Serialization.SerializedTreeNode(
                    TreeNode, Version >= 1, GetHashInfoOptions(Version));
            serializer.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 3);

            Codice.CM.Common.Serialization.SerializedTreeNode serializer =
                new Codice.CM.Common.Serialization.SerializedTreeNode(
                    null, Version >= 1, GetHashInfoOptions(Version));
            serializer.Deserialize(reader);
            // Data holds the node only after the helper's Deserialize has run.
            TreeNode = serializer.Data;
        }

        /// <summary>
        /// Example: version 0 gives both Fail flags without UseBinary. Version 1 gives UseBinary
        /// plus both Fail flags, and version 3 gives UseBinary alone.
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
