/*
 * Carries a branch-explorer request for a repository over a time range given as UTC start and end
 * tick counts. Version 2 adds a response-version byte before the repository id and an options byte
 * at the end.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetBranchExplorerMessage : INetworkMessage
    {
        internal RepId RepId;
        internal long UtcStartTicks;
        internal long UtcEndTicks;
        internal BranchExplorerOptions Options;

        internal byte Version = 2;
        internal byte MaxResponseVersion = 2;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(UtcStartTicks);
            writer.WriteInt64(UtcEndTicks);

            if (Version >= 2)
                writer.WriteByte((byte)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);
            // Before version 2, the response version is taken to equal the message version; for
            // example, a version 1 message yields 1. Most other messages here use 0 instead.
            MaxResponseVersion = (Version >= 2) ? reader.ReadByte() : Version;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            UtcStartTicks = reader.ReadInt64();
            UtcEndTicks = reader.ReadInt64();

            // Older versions leave Options at its default value.
            if (Version >= 2)
                Options = (BranchExplorerOptions)reader.ReadByte();
        }
    }
}
