using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol;
using PlasticPipe.PlasticProtocol.Serialization.Exceptions;
using PlasticPipe.PlasticProtocol.Server.Stubs;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

using Codice.LogWrapper;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateAttributeMessage : INetworkMessage
    {
        public RepId RepId;
        public AttributeInfo AttributeInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleAttributeInfo(AttributeInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeInfo = ObjectSerialization.DeserializeSingleAttributeInfo(reader);
        }

        public byte Version = 0;
    }

    public class DeleteAttributeMessage : INetworkMessage
    {
        public RepId RepId;
        public long AttributeId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(AttributeId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeId = reader.ReadInt64();
        }

        public byte Version = 0;
    }

    public class RenameAttributeMessage : INetworkMessage
    {
        public RepId RepId;
        public long AttributeId;
        public string NewName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(AttributeId);
            writer.WriteString(NewName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            AttributeId = reader.ReadInt64();
            NewName = reader.ReadString();
        }

        public byte Version = 0;
    }

    public class AddAttributesToObjectsMessage : INetworkMessage
    {
        public RepId RepId;
        public long AttributeId;
        public long[] ObjectIds;
        public string[] AttributeValues;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(AttributeId);

            writer.WriteInt32(ObjectIds.Length);
            foreach (long objectId in ObjectIds)
            {
                writer.WriteInt64(objectId);
            }

            writer.WriteInt32(AttributeValues.Length);
            foreach (string attributeValue in AttributeValues)
            {
                writer.WriteString(attributeValue);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            AttributeId = reader.ReadInt64();

            int nObjectIds = reader.ReadInt32();
            ObjectIds = new long[nObjectIds];
            for (int i = 0; i < nObjectIds; i++)
            {
                ObjectIds[i] = reader.ReadInt64();
            }

            nObjectIds = reader.ReadInt32();
            AttributeValues = new string[nObjectIds];
            for (int i = 0; i < nObjectIds; i++)
            {
                AttributeValues[i] = reader.ReadString();
            }
        }

        public byte Version = 0;
    }

    public class DeleteAttributeFromObjectMessage : INetworkMessage
    {
        public RepId RepId;
        public long ObjectId;
        public long AttributeId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(ObjectId);
            writer.WriteInt64(AttributeId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            ObjectId = reader.ReadInt64();
            AttributeId = reader.ReadInt64();
        }

        public byte Version = 0;
    }

    public class GetAttributeInfoMessage : INetworkMessage
    {
        public RepId RepId;
        public long AttributeId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(AttributeId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeId = reader.ReadInt64();
        }

        public byte Version = 0;
    }

    public class GetAttributeInfoByNameMessage : INetworkMessage
    {
        public RepId RepId;
        public string AttributeName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(AttributeName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeName = reader.ReadString();
        }

        public byte Version = 0;
    }

    public class GetAttributeRealizationForObjectsMessage : INetworkMessage
    {
        public RepId RepId;
        public System.Collections.IList ObjectIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt32(ObjectIds.Count);
            foreach (long objectId in ObjectIds)
            {
                writer.WriteInt64(objectId);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            int nObjectIds = reader.ReadInt32();
            ObjectIds = new List<long>(nObjectIds);
            for (int i = 0; i < nObjectIds; i++)
            {
                ObjectIds.Add(reader.ReadInt64());
            }
        }

        public byte Version = 0;
    }
}
