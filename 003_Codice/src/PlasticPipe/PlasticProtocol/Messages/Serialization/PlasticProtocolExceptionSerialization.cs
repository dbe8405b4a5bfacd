/*
 * Serializes the protocol-level exceptions about method lookup, method versions and call-context
 * versions. It uses the same header, version 0 plus a PlasticExceptionType tag, that the
 * CmException serializer writes. Serialize picks the matching nested serializer and throws
 * NotSupportedException for any other exception. Deserialize receives a tag its caller has already
 * read and returns null for tags it does not handle. The protocolVersion passed to both only
 * changes how MethodNotFoundException encodes the method number.
 */
using System;

using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class PlasticProtocolExceptionSerialization
    {
        internal static void Serialize(Exception e, byte protocolVersion, PlasticBinaryWriter writer)
        {
            // Each branch writes its header only after its type check has matched, so the tag
            // always describes the payload that follows it.
            if (e is MethodVersionNotSupportedException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.MethodVersionNotSupportedException,
                    writer);
                MethodVersionNotSupportedExceptionSerializer.Serialize(
                    e as MethodVersionNotSupportedException,
                    writer);
                return;
            }

            if (e is MethodNotFoundException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.MethodNotFoundException,
                    writer);
                MethodNotFoundExceptionSerializer.Serialize(
                    e as MethodNotFoundException,
                    protocolVersion,
                    writer);
                return;
            }

            if (e is CmCallContextChangeVersionNotSupportedException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CallContextChangeVersionNotSupportedException,
                    writer);
                CmCallContextChangeVersionNotSupportedExceptionSerializer.Serialize(
                    e as CmCallContextChangeVersionNotSupportedException,
                    writer);
                return;
            }

            if (e is CmCallContextMessageVersionNotSupportedException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmCallContextMessageVersionNotSupportedException,
                    writer);

                CmCallContextMessageVersionNotSupportedExceptionSerializer.Serialize(
                    e as CmCallContextMessageVersionNotSupportedException,
                    writer);
                return;
            }

            // Nothing has been written to the stream when this throws, because no branch above
            // matched.
            throw new NotSupportedException(
                "Not supported exception type.");
        }

        /// <summary>
        /// The tag has already been consumed by the caller, so each case starts reading at the
        /// payload. CmException tags fall through to null here; DeserializePlasticException tries
        /// those before it calls this method.
        /// </summary>
        internal static Exception Deserialize(
            PlasticExceptionType type,
            byte protocolVersion,
            PlasticBinaryReader reader)
        {
            switch (type)
            {
                case PlasticExceptionType.MethodVersionNotSupportedException:
                    return MethodVersionNotSupportedExceptionSerializer.Deserialize(reader);

                case PlasticExceptionType.MethodNotFoundException:
                    return MethodNotFoundExceptionSerializer.Deserialize(protocolVersion, reader);

                case PlasticExceptionType.CallContextChangeVersionNotSupportedException:
                    return CmCallContextChangeVersionNotSupportedExceptionSerializer.Deserialize(reader);

                case PlasticExceptionType.CmCallContextMessageVersionNotSupportedException:
                    return CmCallContextMessageVersionNotSupportedExceptionSerializer.Deserialize(reader);
            }

            return null;
        }

        static class MethodVersionNotSupportedExceptionSerializer
        {
            /// <summary>
            /// Three bytes in a fixed order: minimum supported version, maximum supported version,
            /// then the rejected version. Deserialize must keep that order, since all three values
            /// have the same type and a swap would go unnoticed.
            /// </summary>
            internal static void Serialize(MethodVersionNotSupportedException e, PlasticBinaryWriter writer)
            {
                writer.WriteByte(e.MinVersionSupported);
                writer.WriteByte(e.MaxVersionSupported);
                writer.WriteByte(e.VersionNotSupported);
            }

            internal static MethodVersionNotSupportedException Deserialize(PlasticBinaryReader reader)
            {
                byte minVersionSupported = reader.ReadByte();
                byte maxVersionSupported = reader.ReadByte();
                byte versionNotSupported = reader.ReadByte();

                return new MethodVersionNotSupportedException(
                    minVersionSupported, maxVersionSupported, versionNotSupported);
            }
        }

        static class MethodNotFoundExceptionSerializer
        {
            /// <summary>
            /// The width depends on the protocol version. Above 0, the method number is written as
            /// a UInt16; at version 0 it is a single byte clamped to 255. For example, method 300
            /// at version 0 is written as 255 and read back as 255, while method 42 round-trips
            /// unchanged. Both ends must pass the same version value, or the reader will consume
            /// the wrong number of bytes.
            /// </summary>
            internal static void Serialize(MethodNotFoundException e, byte version, PlasticBinaryWriter writer)
            {
                if (version > 0)
                {
                    writer.WriteUInt16(e.MethodNotFound);
                    return;
                }

                writer.WriteByte(e.MethodNotFound > byte.MaxValue ? byte.MaxValue : (byte)e.MethodNotFound);
            }

            internal static MethodNotFoundException Deserialize(byte version, PlasticBinaryReader reader)
            {
                if (version > 0)
                    return new MethodNotFoundException(reader.ReadUInt16());

                return new MethodNotFoundException(reader.ReadByte());
            }
        }

        static class CmCallContextChangeVersionNotSupportedExceptionSerializer
        {
            /// <summary>
            /// ChangeInCallContext is sent as one byte ahead of the same three version bytes the
            /// other version exceptions use. On read, that byte is cast back to the enum before the
            /// versions are read.
            /// </summary>
            internal static void Serialize(CmCallContextChangeVersionNotSupportedException e, PlasticBinaryWriter writer)
            {
                writer.WriteByte((byte)e.Type);
                writer.WriteByte(e.MinVersionSupported);
                writer.WriteByte(e.MaxVersionSupported);
                writer.WriteByte(e.VersionNotSupported);
            }

            internal static CmCallContextChangeVersionNotSupportedException Deserialize(PlasticBinaryReader reader)
            {
                ChangeInCallContext typeDeserialized = (ChangeInCallContext)reader.ReadByte();
                byte minVersion = reader.ReadByte();
                byte maxVersion = reader.ReadByte();
                byte versionNotSupported = reader.ReadByte();

                return new CmCallContextChangeVersionNotSupportedException(
                    typeDeserialized, minVersion, maxVersion, versionNotSupported);
            }
        }

        static class CmCallContextMessageVersionNotSupportedExceptionSerializer
        {
            /// <summary>
            /// Same three-byte layout as MethodVersionNotSupportedException: minimum, maximum, then
            /// the rejected version, read back in that order.
            /// </summary>
            internal static void Serialize(CmCallContextMessageVersionNotSupportedException e,
                PlasticBinaryWriter writer)
            {
                writer.WriteByte(e.MinVersionSupported);
                writer.WriteByte(e.MaxVersionSupported);
                writer.WriteByte(e.VersionNotSupported);
            }

            internal static CmCallContextMessageVersionNotSupportedException Deserialize(PlasticBinaryReader reader)
            {
                byte minVersion = reader.ReadByte();
                byte maxVersion = reader.ReadByte();
                byte versionNotSupported = reader.ReadByte();

                return new CmCallContextMessageVersionNotSupportedException(minVersion, maxVersion, versionNotSupported);
            }
        }
    }
}
