/*
 * Returns attribute values as a count followed by one string per value. The field is a non-generic
 * IList. Serialize casts each element to string, and Deserialize fills the field with a string
 * array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ValuesForAttributeResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public IList AttributeValues;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt32(AttributeValues.Count);
            foreach (object valueObj in AttributeValues)
            {
                // Every element must be a string or null; any other type makes this cast throw
                // InvalidCastException.
                string value = (string)valueObj;
                writer.WriteString(value);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            int size = reader.ReadInt32();
            // A negative count raises InvalidDataException, and a count of 0 yields an empty
            // array.
            if (size < 0)
                throw new InvalidDataException("Invalid attribute value count: " + size);
            List<string> values = new List<string>();
            for (int i = 0; i < size; ++i)
            {
                values.Add(reader.ReadString());
            }
            // The result is a string[], which is also an IList, so a receiver holding it can read
            // it through the IList interface.
            AttributeValues = values.ToArray();
        }
    }
}
