/*
 * Carries a repository id, a new rule text and a dry-run flag across the wire. They are written
 * after a version-0 header and read back in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class AddLockRuleMessage : INetworkMessage
    {
        public AddLockRuleMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(NewRule);
            writer.WriteBool(DryRun);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Fields must be read in the exact order Serialize writes them: repository id, then
            // rule string, then flag; any other order would misread the stream.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            NewRule = reader.ReadString();
            DryRun = reader.ReadBoolean();
        }

        internal byte Version = 0;

        internal RepId RepId;
        internal string NewRule;
        internal bool DryRun;
    }
}
