using System;

using Codice.Utils;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using Codice.Utils.Buffers;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class ExceptionSerialization
    {
        /***************************
         *       Error response 
         ***************************/
        internal static void SerializeErrorResponse(
            Exception e,
            byte protocolVersion,
            PlasticBinaryWriter writer)
        {
            // Marks the reply as an error; the readers mask with 127, which drops this top bit and
            // leaves type 1.
            writer.WriteByte(129);

            if (e is CmException)
            {
                PlasticExceptionSerialization.SerializeCmException((CmException)e, writer);

                return;
            }

            // Protocol and version mismatch errors use the protocol-specific format, which depends
            // on protocolVersion.
            if (e is MethodVersion.MethodVersionNotSupportedException ||
                e is MethodVersion.MethodNotFoundException ||
                e is CmCallContextChangeVersionNotSupportedException ||
                e is CmCallContextMessageVersionNotSupportedException)
            {
                PlasticProtocolExceptionSerialization.Serialize(e, protocolVersion, writer);
                return;
            }

            // Any other exception becomes a generic CmException carrying only its message, so its
            // type and stack are not sent.
            PlasticExceptionSerialization.SerializeCmException(
                new CmException("GENERIC_EXCEPTION", e.Message), writer);
        }

        public static Exception DeserializeErrorResponse(
            byte responseCode,
            byte protocolVersion,
            PlasticBinaryReader reader)
        {
            // The top bit only flags an error; the low seven bits select the format. Type 1 is a
            // plastic exception, anything else the legacy format.
            byte responseType = (byte)(responseCode & 127);

            if (responseType == 1)
            {
                return PlasticExceptionSerialization.DeserializePlasticException(
                    reader, protocolVersion);
            }

            return LegacyGenericException.Deserialize(reader);
        }

        /***************************
         *       Exception
         ***************************/
        internal static void SerializeException(
            Exception e,
            PlasticBinaryWriter writer)
        {
            // Type byte 1 selects the plastic format in DeserializeException.
            writer.WriteByte(1);

            if (e is CmException)
            {
                PlasticExceptionSerialization.SerializeCmException((CmException)e, writer);
                return;
            }

            PlasticExceptionSerialization.SerializeCmException(
                new CmException("GENERIC_EXCEPTION", e.Message), writer);
        }

        internal static Exception DeserializeException(PlasticBinaryReader reader)
        {
            byte exceptionType = reader.ReadByte();

            if (exceptionType == 1)
            {
                return PlasticExceptionSerialization.DeserializePlasticException(reader, 0);
            }

            return LegacyGenericException.Deserialize(reader);
        }

        /// <summary>
        /// Reads the legacy error format: a version 0 byte, then a length-prefixed payload that is
        /// discarded so the stream stays aligned for what follows.
        /// </summary>
        private static class LegacyGenericException
        {
            internal static CmException Deserialize(PlasticBinaryReader reader)
            {
                MethodVersion.DeserializeCheckVersionZero(reader);

                ConsumeResponse(reader);

                //GENERIC!!!!
                return new CmException("UNEXPECTED_UNKNOWN_ERROR_ON_SERVER");
            }

            private const int ConsumeChunkSize = 64 * 1024;

            private static void ConsumeResponse(PlasticBinaryReader reader)
            {
                int buffLen = reader.ReadInt32();

                // A zero or negative length means there is no payload to skip.
                if (buffLen <= 0)
                    return;

                // The buffer holds at most 64 KiB, so large payloads are read through it in
                // several passes, e.g. 150000 bytes take three reads of 65536, 65536 and 18928.
                byte[] buff = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                    Math.Min(buffLen, ConsumeChunkSize));

                try
                {
                    int remaining = buffLen;

                    while (remaining > 0)
                    {
                        // The pool may hand out a buffer larger than requested, so the chunk is
                        // capped by both the buffer length and the chunk size.
                        int chunk = Math.Min(remaining, Math.Min(buff.Length, ConsumeChunkSize));
                        reader.Read(buff, 0, chunk);
                        remaining -= chunk;
                    }
                }
                finally
                {
                    FlexibleBufferPool.Shared.ReturnBuffer(buff);
                }
            }
        }
    }
}
