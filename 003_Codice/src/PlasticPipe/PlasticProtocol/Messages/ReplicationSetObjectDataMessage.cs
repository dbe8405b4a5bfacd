using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ReplicationSetObjectDataMessage : INetworkMessage
    {
        public byte Version = 1;
        public Guid Guid;
        public RepId RepId;
        public DataPacket Data;
        public bool CheckDataExists;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeGUID(Guid, writer);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // GetSize is cast to int for both the length prefix and the byte count, so a packet of
            // 2 GiB or more does not fit.
            writer.WriteInt32((int)Data.GetSize());
            writer.WriteBytes(Data.GetBuffer(), 0, (int)Data.GetSize());
            writer.WriteBool(CheckDataExists);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            Guid = SerializedObjectManager.DeserializeGUID(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Data = new DataPacket();
            Data.InitFromReader(reader);
            
            // Only version 1 appends CheckDataExists after the data; a version 0 body has no such
            // byte to read.
            if (Version == 1)
            {
                CheckDataExists = reader.ReadBoolean();
                return;
            }

            // if version is 0... this comes from an old client/server without CheckDataExists
            // so we have to infer the value from the session context:
            // if we have been initialized, we check whether the message has
            // been sent to the server. If so, set CheckDataExists to false
            CheckDataExists = true;

            if (!CmCallContext.Current.IsInitializedWithOrganization())
                return;

            if (CmCallContext.Current.GetMachineName().StartsWith("Server:"))
                CheckDataExists = false;
        }
    }
}
