/*
 * Wraps zlib to compress and decompress byte arrays, marking compressed output with a four-byte
 * header and using a second four-byte marker for streams that are not compressed. Compress adds
 * the header only when compression shrinks the data, and Uncompress with bCheckHeader relies on
 * that header to tell the two cases apart. ReadHeader and WriteNoCompressedHeader work on streams
 * with the same two markers.
 */
using System;
using System.IO;

using Codice.CM.Common.Zlib;

using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.Common.Serialization
{
    public class Compression
    {
        public enum Type
        {
            Compressed,
            NotCompressed,
            Unknown,
        }

        /// <summary>
        /// Returns either the header plus the compressed bytes or a plain copy of the first dataLen
        /// bytes: for 1,000 input bytes that zlib reduces to 300 the result is 304 bytes, while if
        /// zlib fails or produces 1,000 or more it is a 1,000-byte copy with no header.
        /// </summary>
        public byte[] Compress(byte[] data, long dataLen)
        {
            int iStartTimestamp = Environment.TickCount;
            int destLen = Codice.CM.Common.Compression.GetInitialCompressedLength((int)dataLen);
            byte[] compressed = new byte[destLen];

            try
            {
                Codice.CM.Common.Zlib.Types.ZLibError comprResult =
                    ZLib.CompressWithLevel(
                        compressed, ref destLen, data, (int)dataLen,
                        Codice.CM.Common.Zlib.Types.ZLibCompressionLevel.Z_BEST_SPEED);

                if (comprResult != 0 || destLen >= dataLen)
                {
                    byte[] aux = new byte[dataLen];
                    Buffer.BlockCopy(data, 0, aux, 0, (int)dataLen);
                    return aux;
                }

                byte[] res = new byte[destLen + COMPRESSION_HEADER_LEN];
                res[0] = 17;
                res[1] = 16;
                res[2] = 17;
                res[3] = 16;
                Array.Copy(compressed, 0, res, COMPRESSION_HEADER_LEN, destLen);
                return res;
            }
            finally
            {
                compressed = null;

                log.InfoFormat("Compressed {0} bytes in {1} bytes. Time: {2} ms.",
                  dataLen,
                  destLen,
                  Environment.TickCount - iStartTimestamp);
            }
        }

        /// <summary>
        /// Returns false and hands back the input as outData when data is empty or, with
        /// bCheckHeader, when the header is missing; in the latter case outLen is the whole array
        /// length. On success outData is a pooled buffer that can be longer than outLen, and true
        /// is returned.
        /// </summary>
        public bool Uncompress(
            byte[] data,
            int dataLen,
            bool bCheckHeader,
            out byte[] outData,
            out int outLen)
        {
            if (data.Length == 0)
            {
                outLen = 0;
                outData = data;
                return false;
            }

            int iStartTimestamp = Environment.TickCount;

            if (bCheckHeader && !CheckHeader(data))
            {
                outLen = data.Length;
                outData = data;
                return false;
            }

            if (bCheckHeader)
            {
                // Shifts the payload four bytes left inside the caller's array, so data is
                // modified and dataLen then counts only the compressed bytes.
                dataLen -= COMPRESSION_HEADER_LEN;
                Buffer.BlockCopy(data, COMPRESSION_HEADER_LEN, data, 0, dataLen);
            }

            outData = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                5 * 1024 * 1024);
            outLen = outData.Length;

            try
            {
                Codice.CM.Common.Zlib.Types.ZLibError err =
                    Codice.CM.Common.Zlib.Types.ZLibError.Z_OK;

                do
                {
                    err = Codice.CM.Common.Zlib.ZLib.Uncompress(
                        outData, ref outLen, data, dataLen);

                    if (err == Codice.CM.Common.Zlib.Types.ZLibError.Z_OK)
                        break;

                    if (err != Codice.CM.Common.Zlib.Types.ZLibError.Z_BUF_ERROR)
                    {
                        log.ErrorFormat("Error {0} while uncompressing.", err);
                        // Any zlib error other than a full buffer returns the pooled buffer and
                        // throws, since outData would only hold partial output.
                        FlexibleBufferPool.Shared.ReturnBuffer(outData);
                        throw new InvalidDataException(
                            string.Format("Error {0} while uncompressing.", err));
                    }

                    // A full output buffer makes the loop retry with double the size, for example
                    // 5 MiB then 10 MiB, swapping pooled buffers each time until zlib succeeds.
                    outLen *= 2;
                    FlexibleBufferPool.Shared.ReturnBuffer(outData);
                    outData = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                        outLen);
                } while (err != Codice.CM.Common.Zlib.Types.ZLibError.Z_OK);

                return true;
            }
            finally
            {
                log.InfoFormat("Uncompressed {0} bytes in {1} bytes. Time: {2} ms.",
                  dataLen,
                  outLen,
                  Environment.TickCount - iStartTimestamp);
            }
        }

        bool CheckHeader(byte[] data)
        {
            return
                data[0] == 17 && data[1] == 16 &&
                data[2] == 17 && data[3] == 16;
        }

        /// <summary>
        /// Consumes four bytes whatever they are; a short stream makes ReadByte return -1, which
        /// ends as Unknown.
        /// </summary>
        public Type ReadHeader(System.IO.Stream s)
        {
            int header1, header2, header3, header4;

            header1 = s.ReadByte();
            header2 = s.ReadByte();
            header3 = s.ReadByte();
            header4 = s.ReadByte();

            if (header1 == 17 && header2 == 16 &&
                header3 == 17 && header4 == 16)
                return Type.Compressed;

            if (header1 == 16 && header2 == 18 &&
                header3 == 19 && header4 == 18)
                return Type.NotCompressed;

            return Type.Unknown;
        }

        /// <summary>
        /// Writes the marker that ReadHeader reports as NotCompressed.
        /// </summary>
        public void WriteNoCompressedHeader(System.IO.Stream s)
        {
            s.WriteByte(16);
            s.WriteByte(18);
            s.WriteByte(19);
            s.WriteByte(18);
        }

        const int COMPRESSION_HEADER_LEN = 4;

        static readonly ILog log = LogManager.GetLogger("Serialization");
    }
}
