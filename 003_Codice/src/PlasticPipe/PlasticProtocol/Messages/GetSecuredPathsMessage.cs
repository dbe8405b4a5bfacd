/*
 * Looks up secured paths by repository, path and tag, optionally filtered by branch ids. A null
 * array is written as the length -1 so the reader can tell "no filter" apart from an empty array,
 * whose length is 0.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetSecuredPathsMessage : INetworkMessage
    {
        public RepId RepId;
        public string Path;
        public string Tag;
        public long[] BrIds;

        public byte Version = (byte)VersionNumber.ONE;

        public void Serialize(PlasticBinaryWriter writer)
        {
            // The header is Version (one by default) when BrIds is null, and zero otherwise.
            // Deserialize accepts either and does not branch on it.
            MethodVersion.Serialize(
                writer, BrIds == null ? Version : (byte)VersionNumber.ZERO);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(Path);
            writer.WriteString(Tag);
            if (BrIds == null)
            {
                // -1 stands in place of the array, so nothing else follows.
                writer.WriteInt32(-1);
            }
            else LongArray.Serialize(BrIds, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Path = reader.ReadString();
            Tag = reader.ReadString();
            // The first Int32 is taken as the array length, for example 2 for { 7, 9 }.
            // DeserializeForLength then reads that many entries.
            int arrayLength = reader.ReadInt32();
            if (arrayLength == -1)
            {
                BrIds = null;
            }
            else BrIds = LongArray.DeserializeForLength(reader, arrayLength);
        }
    }
}
