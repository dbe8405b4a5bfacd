/*
 * Returns an array of strings as a count followed by each string. Deserialize rejects a negative
 * count, collects the strings in a list and then converts it to an array. A count of 0 therefore
 * yields an empty array rather than null.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class StringArrayResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public string[] Response;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // Response must be set before serializing, because its length becomes the count
            // Deserialize relies on. For example, {"a","b"} writes 2, then "a", then "b".
            writer.WriteInt32(Response.Length);
            for (int i = 0; i < Response.Length; ++i)
            {
                writer.WriteString(Response[i]);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            int length = reader.ReadInt32();
            if (length < 0)
                throw new InvalidDataException("Invalid string array length: " + length);
            List<string> response = new List<string>();
            for (int i = 0; i < length; ++i)
            {
                response.Add(reader.ReadString());
            }
            Response = response.ToArray();
        }
    }
}
