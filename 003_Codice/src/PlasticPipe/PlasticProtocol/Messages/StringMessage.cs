/*
 * Carries an optional string. A flag says whether it is present, and the string follows only when
 * it is.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class StringMessage : INetworkMessage
    {
        public byte Version = 0;
        public string Str;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Unlike the sign-in messages, the flag here is true when a value exists.
            writer.WriteBool(Str != null);

            if (Str != null)
            {
                writer.WriteString(Str);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            bool hasStr = reader.ReadBoolean();
            // When the flag is false, Str is not assigned and stays null on a freshly created
            // instance.
            if (hasStr)
            {
                Str = reader.ReadString();
            }
        }
    }
}
