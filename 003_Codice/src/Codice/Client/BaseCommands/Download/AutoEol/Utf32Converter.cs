/*
 * Rewrites line endings in a UTF-32 byte stream that arrives in chunks of any length. CR, LF and
 * CR LF are replaced with the configured end-of-line bytes, and other code units are copied
 * unchanged. Up to three bytes that do not complete a four-byte unit are kept in a buffer between
 * calls. Convert first completes a held partial unit with bytes from the new chunk, then converts
 * whole units and stores whatever is left. Flush writes the held bytes at the end of the stream.
 */
using System;
using System.IO;
using System.Text;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Download.AutoEol
{
    internal class Utf32Converter : IEolConverter
    {
        public Utf32Converter(EolConversion conversion, bool bIsBigEndian)
        {
            mbIsBigEndian = bIsBigEndian;
            // BuildEol throws for None or an unknown conversion, so construction fails for them.
            mNewEol = BuildEol(conversion, bIsBigEndian);
        }

        public void Convert(byte[] data, int dataLength, Stream writer)
        {
            // When held and new bytes together still make fewer than four, the new bytes just join
            // the buffer, which keeps it within its three bytes.
            if (!AreEnoughBytesToProcessAChar(dataLength))
            {
                AppendDataToOffset(data, dataLength);
                return;
            }

            int iIndex;
            // ProcessOffset finishes the held unit with the first 4 minus held bytes of data and
            // sets the index to continue from.
            ProcessOffset(data, dataLength, writer, out iIndex);

            // Example: 2 bytes held and a 7-byte chunk give (7 + 2) % 4 = 1, so the length to read
            // is 6. data[0..1] complete the held unit, data[2..5] form one unit, and data[6]
            // becomes the new held byte.
            int lengthToRead = GetLengthToRead(dataLength);
            for (; iIndex < lengthToRead; iIndex = iIndex + 4)
            {
                byte firstByte = data[iIndex];
                byte secondByte = data[iIndex + 1];
                byte byte2 = data[iIndex + 2];
                byte byte3 = data[iIndex + 3];
                ConvertChar(firstByte, secondByte, byte2, byte3, writer);
            }

            // The leftover count is 0 to 3, since it equals (dataLength + previously held) % 4.
            mOffesetLength = dataLength - lengthToRead;
            if (mOffesetLength == 0)
                return;

            Array.Copy(data, lengthToRead, mOffset, 0, mOffesetLength);
        }

        /// <summary>
        /// flushedData is the internal buffer itself, valid for flushedDataLength bytes. Nothing is
        /// written when nothing is held.
        /// </summary>
        public void Flush(Stream writer, out byte[] flushedData, out int flushedDataLength)
        {
            flushedData = mOffset;
            flushedDataLength = mOffesetLength;

            if (mOffesetLength == 0)
                return;

            writer.Write(mOffset, 0, mOffesetLength);
        }

        bool AreEnoughBytesToProcessAChar(int dataLength)
        {
            return dataLength + mOffesetLength >= 4;
        }

        void AppendDataToOffset(byte[] data, int dataLength)
        {
            Array.Copy(data, 0, mOffset, mOffesetLength, dataLength);
            mOffesetLength = mOffesetLength + dataLength;
        }

        void ProcessOffset(byte[] data, int dataLength, Stream writer, out int startIndex)
        {
            if (mOffesetLength == 0)
            {
                startIndex = 0;
                return;
            }

            // The case matches how many bytes are held, and the enough-bytes check guarantees that
            // data holds the rest. Example: with 1 held, dataLength is at least 3.
            switch (mOffesetLength)
            {
                case 3:
                    ConvertChar(mOffset[0], mOffset[1], mOffset[2], data[0], writer);
                    startIndex = 1;
                    return;

                case 2:
                    ConvertChar(mOffset[0], mOffset[1], data[0], data[1], writer);
                    startIndex = 2;
                    return;

                case 1:
                    ConvertChar(mOffset[0], data[0], data[1], data[2], writer);
                    startIndex = 3;
                    return;
            }

            startIndex = 0;
        }

        /// <summary>
        /// The code unit is CR or LF only when its low-order byte is that code and the other three
        /// bytes are zero; byte0 or byte3 holds the low-order byte depending on byte order. A CR
        /// writes the new EOL and arms the flag, so a following LF is dropped and CR LF becomes one
        /// EOL. Other units clear the flag and are written in their original order.
        /// </summary>
        void ConvertChar(byte byte0, byte byte1, byte byte2, byte byte3, Stream writer)
        {
            byte firstByte = mbIsBigEndian ? byte3 : byte0;
            byte secondByte = mbIsBigEndian ? byte0 : byte3;
            switch (firstByte)
            {
                case SingleByteEolConverter.CRASCII:

                    if (byte1 != 0 || byte2 != 0 || secondByte != 0)
                        break;

                    mbConsumeNextCharIfLineFeed = true;

                    writer.Write(mNewEol, 0, mNewEol.Length);

                    return;

                case SingleByteEolConverter.LFASCII:

                    if (byte1 != 0 || byte2 != 0 || secondByte != 0)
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
            writer.WriteByte(byte2);
            writer.WriteByte(byte3);
        }

        /// <summary>
        /// Counts the bytes of this chunk that belong to whole units. The held bytes are included
        /// in the count so the unit boundaries line up.
        /// </summary>
        int GetLengthToRead(int dataLength)
        {
            int remaining = (dataLength + mOffesetLength) % 4;
            return dataLength - remaining;
        }

        static byte[] BuildEol(EolConversion conversion, bool bIsBigEndian)
        {
            switch (conversion)
            {
                case EolConversion.CR:
                    return bIsBigEndian ?
                        new byte[] {
                            0x00, 0x00, 0x00, SingleByteEolConverter.CRASCII } :
                        new byte[] {
                            SingleByteEolConverter.CRASCII, 0x00, 0x00, 0x00 };

                case EolConversion.LF:
                    return bIsBigEndian ?
                        new byte[] {
                            0x00, 0x00, 0x00, SingleByteEolConverter.LFASCII } :
                        new byte[] {
                            SingleByteEolConverter.LFASCII, 0x00, 0x00, 0x00 };

                case EolConversion.CRLF:
                    return bIsBigEndian ?
                        new byte[]
                        {
                            0x00, 0x00, 0x00, SingleByteEolConverter.CRASCII,
                            0x00, 0x00, 0x00, SingleByteEolConverter.LFASCII
                        } :
                        new byte[]
                        {
                            SingleByteEolConverter.CRASCII, 0x00, 0x00, 0x00,
                            SingleByteEolConverter.LFASCII, 0x00, 0x00, 0x00
                        };

                // Auto encodes Environment.NewLine as UTF-32 in the stream's byte order.
                case EolConversion.Auto:
                    return bIsBigEndian ?
                        new UTF32Encoding(true, false).GetBytes(Environment.NewLine) :
                        Encoding.UTF32.GetBytes(Environment.NewLine);

                case EolConversion.None:
                default:
                    throw SingleByteEolConverter.BuildNotSupportedConversion(conversion);
            }
        }

        bool mbIsBigEndian;
        byte[] mNewEol;

        /// <summary>
        /// Holds at most three bytes, the longest tail that cannot form a unit; mOffesetLength says
        /// how many are valid.
        /// </summary>
        byte[] mOffset = new byte[3];
        int mOffesetLength;
        bool mbConsumeNextCharIfLineFeed = false;
    }
}
