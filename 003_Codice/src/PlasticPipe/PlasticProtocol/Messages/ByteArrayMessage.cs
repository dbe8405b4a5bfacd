/*
 * Carries a byte array that may be null, prefixed by its length. Serialize writes a length of -1
 * for null; otherwise it writes the real length and then the bytes. Deserialize treats -1 as
 * absent and passes any other length to ReadBytes, which copies the payload in bounded chunks.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ByteArrayMessage : INetworkMessage
    {
        public byte Version = 0;
        public byte[] ByteArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (ByteArray == null)
            {
                writer.WriteInt32(-1); // must check it on deserialize
                return;
            }

            writer.WriteInt32(ByteArray.Length);
            writer.WriteBytes(ByteArray, 0, ByteArray.Length);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int count = reader.ReadInt32();
            // -1 is the marker Serialize uses for null, and in that case ByteArray is not
            // assigned.
            if (count == -1)
                return;

            ByteArray = ReadBytes(reader, count);
        }

        private static byte[] ReadBytes(PlasticBinaryReader reader, int count)
        {
            // Any negative length other than the -1 handled by the caller is rejected before
            // anything is allocated.
            if (count < 0)
                throw new InvalidDataException("Invalid byte array length: " + count);

            // The work buffer is capped at this size, so a large declared count only allocates as
            // bytes actually arrive. For example, a count of 200000 with full reads copies 81920,
            // then 81920, then 36160 bytes.
            const int chunkSize = 81920;
            using (MemoryStream stream = new MemoryStream())
            {
                // A count of 0 gives a zero-length buffer, the loop is skipped, and an empty array
                // is returned.
                byte[] chunk = new byte[Math.Min(count, chunkSize)];
                int remaining = count;
                while (remaining > 0)
                {
                    int read = reader.Read(chunk, 0, Math.Min(remaining, chunk.Length));
                    // Read may return fewer bytes than asked for, and the loop then continues.
                    // Only a result of zero or less means the stream ended before count bytes
                    // arrived.
                    if (read <= 0)
                        throw new EndOfStreamException();
                    stream.Write(chunk, 0, read);
                    remaining -= read;
                }
                return stream.ToArray();
            }
        }
    }
}
