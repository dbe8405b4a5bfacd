/*
 * Packs an exception type into one byte, with the top three bits holding a format version and the
 * low five bits the type.
 */
using System;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class ExceptionTypeAndVersionSerialization
    {
        internal static void SerializeVersionAndType(
            byte version,
            PlasticExceptionType type,
            PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)type);
        }

        internal static PlasticExceptionType DeserializeType(PlasticBinaryReader reader)
        {
            byte versionAndType = reader.ReadByte();

            // For example, byte 7 gives version 0 and type 7, while byte 37 gives 37 >> 5 = 1 and
            // is rejected, so only bytes below 32 get through.
            byte version = (byte)(versionAndType >> 5);

            if (version != 0)
            {
                throw new Exception(string.Format(
                    "CmExceptionType [{0}] is not supported", version));
            }

            return (PlasticExceptionType)(byte)(versionAndType & 31);
        }
    }
}
