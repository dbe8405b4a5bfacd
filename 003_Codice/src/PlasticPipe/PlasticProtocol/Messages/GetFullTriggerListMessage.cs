/*
 * Carries a versioned request for the trigger list over the binary protocol. Serialize and
 * Deserialize must keep the same field order. The version byte goes first and decides whether the
 * repository type and response-version bytes follow, so a version 0 or 1 message is that single
 * byte.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using Codice.Utils;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetFullTriggerListMessage :
        INetworkMessage
    {
        public byte Version = 2;
        public RepositoryType RepositoryType = RepositoryType.VCS;
        public byte MaxResponseVersion = 2;

        /************************************************************************
         *                  Serialization - Deserialization 
         ************************************************************************/
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Versions 0 and 1 end here, so nothing after the version byte is written for them.
            if (Version < 2)
                return;

            writer.WriteByte((byte)RepositoryType);
            writer.WriteByte(MaxResponseVersion);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            if (Version < 2)
            {
                RepositoryType = RepositoryType.VCS;
                // An older sender never writes this byte, so it takes the version that was read: a
                // version 1 message yields MaxResponseVersion 1.
                MaxResponseVersion = Version;
                return;
            }

            RepositoryType = (RepositoryType)reader.ReadByte();
            MaxResponseVersion = reader.ReadByte();
        }
    }
}
