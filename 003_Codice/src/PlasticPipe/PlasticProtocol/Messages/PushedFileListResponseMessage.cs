/*
 * Returns a list of pushed files behind a version byte of one or two. The version decides a
 * boolean flag that is passed to the list helpers, and both sides work out that flag the same way,
 * so the layouts agree.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

using static PlasticPipe.PlasticProtocol.Messages.Serialization.ReplicationHandlerMessagesSerialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class PushedFileListResponseMessage : INetworkMessage
    {
        public List<PushedFile> PushedFiles;

        public byte Version = (byte)MethodVersionVersion.Two;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The flag is true only for version Two; the hash options are None whichever branch
            // the ternary takes.
            SerializePushedFileList(
                PushedFiles, Version >= (byte)MethodVersionVersion.Two,
                Version < (byte)MethodVersionVersion.Two ? SerializeHashInfo.Options.None :
                SerializeHashInfo.Options.None,
                writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The bounds One and Two are passed explicitly to the generic range check, so the
            // lowest version read here is One, not Zero.
            Version = MethodVersion.DeserializeCheckVersion(
                reader, (byte)MethodVersionVersion.One, (byte)MethodVersionVersion.Two);
            PushedFiles = DeserializePushedFileList(
                Version >= (byte)MethodVersionVersion.Two,
                Version < (byte)MethodVersionVersion.Two ?
                    SerializeHashInfo.Options.None : SerializeHashInfo.Options.None,
                reader);
        }
    }
}
