/*
 * Rewrites line endings in a UTF-16 byte stream that arrives in chunks of any length. Each CR, LF
 * or CR LF pair becomes the configured end-of-line bytes, and every other code unit is copied
 * unchanged. A chunk may end in the middle of a two-byte unit, so the odd byte is kept and joined
 * with the first byte of the next Convert call. Flush writes out a byte still held at the end.
 */
using System;
using System.IO;
using System.Text;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Download.AutoEol
{
    internal class Utf16Converter : IEolConverter
    {
        public Utf16Converter(EolConversion conversion, bool bIsBigEndian)
        {
            mbIsBigEndian = bIsBigEndian;
            // BuildEol throws for None or an unknown conversion, so construction fails for them.
            mNewEol = BuildEol(conversion, bIsBigEndian);
        }

        public void Convert(byte[] data, int dataLength, Stream writer)
        {
            int iIndex = 0;

            // A byte held from the previous chunk pairs with data[0], so the loop starts at 1.
            if (mbHasOffset)
            {
                ConvertChar(mOffset, data[0], writer);
                iIndex++;
            }

            // Example with a held byte and 6 new bytes: the length to read is 5, pairs start at 1
            // and 3, and data[5] is held for the next call.
            int lengthToRead = GetLengthToRead(dataLength);
            for (; iIndex < lengthToRead; iIndex = iIndex + 2)
            {
                ConvertChar(data[iIndex], data[iIndex + 1], writer);
            }

            if (lengthToRead == dataLength)
            {
                mbHasOffset = false;
                return;
            }

            mOffset = data[dataLength - 1];
            mbHasOffset = true;
        }

        /// <summary>
        /// Emits a leftover single byte as is and also returns it to the caller. With nothing held,
        /// the outputs are null and 0.
        /// </summary>
        public void Flush(Stream writer, out byte[] flushedData, out int flushedDataLength)
        {
            if (!mbHasOffset)
            {
                flushedData = null;
                flushedDataLength = 0;
                return;
            }

            flushedData = new byte[1] { mOffset };
            flushedDataLength = 1;

            writer.WriteByte(mOffset);
        }

        /// <summary>
        /// firstByte is the low-order byte of the code unit in either byte order, so CR and LF are
        /// recognised only with a zero high byte. A CR writes the new EOL and arms the flag, so an
        /// LF right after it is dropped and CR LF becomes one EOL. Any other unit clears the flag
        /// and is written in its original byte order.
        /// </summary>
        void ConvertChar(byte byte0, byte byte1, Stream writer)
        {
            byte firstByte = mbIsBigEndian ? byte1 : byte0;
            byte secondByte = mbIsBigEndian ? byte0 : byte1;

            switch (firstByte)
            {
                case SingleByteEolConverter.CRASCII:

                    if (secondByte != 0)
                        break;

                    mbConsumeNextCharIfLineFeed = true;

                    writer.Write(mNewEol, 0, mNewEol.Length);
                    return;

                case SingleByteEolConverter.LFASCII:

                    if (secondByte != 0)
                        break;

                    if (mbConsumeNextCharIfLineFeed)
                    {
                        mbConsumeNextCharIfLineFeed = false;
                        return;
                    }

                    writer.Write(mNewEol, 0, mNewEol.Length);
                    return;
            }

            mbConsumeNextCharIfLineFeed = false;

            writer.WriteByte(byte0);
            writer.WriteByte(byte1);
        }

        /// <summary>
        /// Counts the bytes of this chunk that complete whole code units, taking the held byte into
        /// account. An even length with a held byte leaves its last byte over, and so does an odd
        /// length without one.
        /// </summary>
        int GetLengthToRead(int dataLength)
        {
            if (dataLength % 2 == 0)
                return mbHasOffset ? dataLength - 1 : dataLength;

            return mbHasOffset ? dataLength : dataLength - 1;
        }

        /// <summary>
        /// Auto encodes Environment.NewLine in the stream's byte order.
        /// </summary>
        static byte[] BuildEol(EolConversion conversion, bool bIsBigEndian)
        {
            switch (conversion)
            {
                case EolConversion.CR:
                    return bIsBigEndian ?
                        new byte[] { 0x00, SingleByteEolConverter.CRASCII } :
                        new byte[] { SingleByteEolConverter.CRASCII, 0x00 };

                case EolConversion.LF:
                    return bIsBigEndian ?
                        new byte[] { 0x00, SingleByteEolConverter.LFASCII } :
                        new byte[] { SingleByteEolConverter.LFASCII, 0x00 };

                case EolConversion.CRLF:
                    return bIsBigEndian ?
                        new byte[] { 0x00, SingleByteEolConverter.CRASCII, 0x00, SingleByteEolConverter.LFASCII } :
                        new byte[] { SingleByteEolConverter.CRASCII, 0x00, SingleByteEolConverter.LFASCII, 0x00 };

                case EolConversion.Auto:
                    return bIsBigEndian ?
                        Encoding.BigEndianUnicode.GetBytes(Environment.NewLine) :
                        Encoding.Unicode.GetBytes(Environment.NewLine);

                case EolConversion.None:
                default:
                    throw SingleByteEolConverter.BuildNotSupportedConversion(conversion);
            }
        }

        bool mbIsBigEndian;
        byte[] mNewEol;

        /// <summary>
        /// The byte left over from a chunk with an unpaired end; it is meaningful only while
        /// mbHasOffset is true.
        /// </summary>
        byte mOffset;
        bool mbHasOffset = false;
        bool mbConsumeNextCharIfLineFeed = false;
    }
}
