/*
 * Answers a custom query call. The sender always writes an empty payload. The reader drains any
 * payload it receives and then throws NotSupportedException.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Utils.Buffers;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class ExecuteQueryResultResponseMessage : INetworkMessage
    {
        public ExecuteQueryResultResponseMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt32(0); // no data
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int dataLength = reader.ReadInt32();
            if (0 == dataLength)
                return;

            // At most 4096 bytes are requested from the shared pool, and the finally block returns
            // the buffer even if a read throws.
            byte[] buffer = FlexibleBufferPool.Shared
                .TakeBufferUsingConfiguredWaitTime(Math.Min(dataLength, 4096));

            try
            {
                int read = dataLength;
                int toRead = buffer.Length;
                while (read > 0)
                {
                    // Each read is capped at the bytes still owed. With a 4096-byte buffer and
                    // 10000 bytes, the reads ask for 4096, 4096, then 1808, each time subtracting
                    // what Read actually returned.
                    if (toRead > read) toRead = read;

                    read -= reader.Read(buffer, 0, toRead);
                }
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }

            throw new NotSupportedException("Custom SQL queries are not supported");
        }

        internal byte Version = 0;
    }
}
