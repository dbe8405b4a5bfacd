/*
 * Network messages for link lookups: three requests carry a repository id and, where needed, a
 * link id or a link name, and two responses carry one LinkInfo or an array of them. Every
 * Serialize writes the message Version before any other field, and every Deserialize reads the
 * fields back in exactly the order Serialize wrote them.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Request naming one link by numeric id inside the repository given by RepId.
    /// </summary>
    public class GetLinkInfoMessage : INetworkMessage
    {
        public RepId RepId;
        public long LinkId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            // The version goes first so the reader gets it before the rest; the stream carries no
            // field tags, so moving any write here shifts every later read on the other side.
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(LinkId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkId = reader.ReadInt64();
        }

        /// <summary>
        /// Defaults to 0, the value Serialize sends unless a caller changes it.
        /// </summary>
        public byte Version = 0;
    }

    /// <summary>
    /// Same layout as GetLinkInfoMessage except the link is named by a string rather than an Int64
    /// id.
    /// </summary>
    public class GetLinkInfoByNameMessage : INetworkMessage
    {
        public RepId RepId;
        public string LinkName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(LinkName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkName = reader.ReadString();
        }

        public byte Version = 0;
    }

    /// <summary>
    /// Carries only the repository id, so the body is Version followed by RepId.
    /// </summary>
    public class GetLinkListMessage : INetworkMessage
    {
        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }

        public byte Version = 0;
    }

    public class LinkInfoResponseMessage : INetworkMessage
    {
        public LinkInfo LinkInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleLinkInfo(LinkInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            LinkInfo = ObjectSerialization.DeserializeSingleLinkInfo(reader);
        }

        public byte Version = 0;
    }

    /// <summary>
    /// Array form of the response; how the count and elements are laid out is handled by
    /// ObjectSerialization.
    /// </summary>
    public class LinkInfoArrayResponseMessage : INetworkMessage
    {
        public LinkInfo[] LinkInfoArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeLinkInfoArray(LinkInfoArray, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            LinkInfoArray = ObjectSerialization.DeserializeLinkInfoArray(reader);
        }

        public byte Version = 0;
    }
}
