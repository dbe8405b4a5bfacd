using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using ReplicationStatus = Codice.CM.Common.Replication.ReplicationStatus;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetStatusMessage : INetworkMessage
    {
        /// <summary>
        /// Version 1 is sent by default and always includes Source; version 0 is still accepted on
        /// read.
        /// </summary>
        public byte Version = 1;
        public Guid Guid;
        public ReplicationStatus.RequestSource Source;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeGUID(Guid, writer);
            // Source is narrowed to 16 bits, so enum values outside short range would be
            // truncated.
            writer.WriteInt16((short)Source);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            Guid = SerializedObjectManager.DeserializeGUID(reader);

            if (Version == 1)
            {
                Source = (ReplicationStatus.RequestSource)reader.ReadInt16();
                return;
            }

            // This case is the one that comes when the version is 0, and it means 
            // that the message was sent from an old client/server that could not
            // send Source
            // The idea is that we can infer from the call context which kind of 
            // message was received: if it is a client or server query
            Source = ReplicationStatus.RequestSource.Client;

            // Only an organization-initialized context is consulted; otherwise a version 0 sender
            // stays classed as a client.
            if (CmCallContext.Current.IsInitializedWithOrganization())
            {
                if (CmCallContext.Current.GetMachineName().StartsWith("Server:"))
                    Source = ReplicationStatus.RequestSource.Server;
            }
        }
    }
}
