/*
 * Requests object data for a repository on a server as arrays of revision ids, data types and
 * segments, after a header that depends on Version. Version00 carries the server and RepId inside
 * a full RepositoryInfo. Version01, the default, writes them as a plain string and a RepId. Both
 * versions then continue with the same three arrays in the same order.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectsDataFromCacheHandlerMessage : INetworkMessage
    {
        public byte Version = Version01;

        public string Server;
        public RepId RepId;
        public long[] RevIds;
        public EnumDataType[] Types;
        public ulong[] Segments;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (Version == Version00)
            {
                // Only Server and Id are read back on the other side. The name is a readable
                // placeholder, and the remaining repository fields are defaults.
                RepositoryInfo repInfo = new RepositoryInfo(RepId,
                    "not_empty_needed_but_not_used", Server, Guid.Empty,
                    RepositoryType.Unknown, null);

                Serialization.ObjectSerialization.SerializeRepositoryInfo(
                    repInfo, false, writer);
            }
            else
            {
                writer.WriteString(Server);
                SerializedObjectManager.SerializeRepId(RepId, writer);
            }

            LongArray.Serialize(RevIds, writer);

            // Types is sent as an Int32 count followed by one byte per entry, so Types must not be
            // null and each value must fit in a byte.
            writer.WriteInt32(Types.Length);
            for (int i = 0; i < Types.Length; i++)
            {
                writer.WriteByte((byte)Types[i]);
            }

            ULongArray.Serialize(Segments, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            if (Version == Version00)
            {
                RepositoryInfo repInfo =
                    Serialization.ObjectSerialization.
                    DeserializeRepositoryInfo(false, reader);

                Server = repInfo.Server;
                RepId = repInfo.Id;
            }
            else
            {
                Server = reader.ReadString();
                RepId = SerializedObjectManager.DeserializeRepId(reader);
            }

            RevIds = LongArray.Deserialize(reader);

            int count = reader.ReadInt32();
            // A negative count is rejected, and a count of zero gives an empty Types array.
            if (count < 0)
                throw new FormatException("Invalid data type count: " + count);

            List<EnumDataType> types = new List<EnumDataType>();
            for (int idx = 0; idx < count; idx++)
                types.Add((EnumDataType)reader.ReadByte());
            Types = types.ToArray();

            Segments = ULongArray.Deserialize(reader);
        }
    }
}
