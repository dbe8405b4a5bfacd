/*
 * Returns a list of database error strings: a version marker, then a 32-bit count, then that many
 * strings.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DbErrorListResponseMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializeList(ErrorList, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            ErrorList = DeserializeList(reader);
        }

        static void SerializeList(IList obj, PlasticBinaryWriter writer)
        {
            // ErrorList must not be null. Every element must be a string, because the foreach
            // casts each item and throws an InvalidCastException otherwise.
            writer.WriteInt32(obj.Count);

            foreach (string error in obj)
                writer.WriteString(error);
        }

        static List<string> DeserializeList(PlasticBinaryReader reader)
        {
            int length = reader.ReadInt32();

            List<string> result = new List<string>();

            // A zero count gives an empty list rather than null, so callers can iterate the result
            // directly.
            if (length == 0)
                return result;

            for (int i = 0; i < length; i++)
                result.Add(reader.ReadString());

            return result;
        }
        /// <summary>
        /// Typed as the non-generic IList for sending, but Deserialize always fills it with a
        /// List&lt;string&gt;.
        /// </summary>
        public IList ErrorList;
        public byte Version = 0;
    }
}
