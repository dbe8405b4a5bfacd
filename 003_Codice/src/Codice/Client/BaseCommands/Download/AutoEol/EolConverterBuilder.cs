/*
 * Picks an end-of-line converter for a block of file data and also supplies the single-byte
 * converter. The encoding is taken from a byte order mark when there is one. Otherwise zero bytes
 * near the start are counted by their position modulo 4, and that pattern selects a UTF-16, UTF-32
 * or single-byte converter, with a looser scoring step when the pattern is mixed. Every converter
 * is built with the requested EolConversion, and the single-byte one keeps its CR state between
 * Convert calls.
 */
using System;
using System.IO;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Download.AutoEol
{
    class EolConverterBuilder
    {
        /// <summary>
        /// A BOM match wins outright. Only data without a recognised BOM falls through to the
        /// zero-byte analysis, and that analysis always yields a converter, so this method never
        /// returns null.
        /// </summary>
        internal static IEolConverter GetEolConverter(byte[] data, int dataLength, EolConversion conversion)
        {
            IEolConverter converter;

            //try to detemine the file encoding from its BOM
            if (TryGetConverterFromBom(data, dataLength, conversion, out converter))
                return converter;

            return GetConverterFromContent(data, dataLength, conversion);
        }

        /// <summary>
        /// Returns false only when no BOM is found. The bool passed to the UTF converters is true
        /// for big-endian. A detected BOM encoding other than the four UTF-16 and UTF-32 variants
        /// falls out of the switch and gets the single-byte converter.
        /// </summary>
        static bool TryGetConverterFromBom(byte[] data,
                                           int dataLength,
                                           EolConversion eolConversion,
                                           out IEolConverter converter)
        {
            EncodingType encoding = EncodingManager.GetEncodingFromBOM(data, dataLength);

            if (encoding == EncodingType.None)
            {
                converter = null;
                return false;
            }

            switch (encoding)
            {
                case EncodingType.Utf16BigEndian:
                    converter = new Utf16Converter(eolConversion, true);
                    return true;
                case EncodingType.Utf16LittleEndian:
                    converter = new Utf16Converter(eolConversion, false);
                    return true;
                case EncodingType.Utf32BigEndian:
                    converter = new Utf32Converter(eolConversion, true);
                    return true;
                case EncodingType.Utf32LittleEndian:
                    converter = new Utf32Converter(eolConversion, false);
                    return true;
            }

            converter = new SingleByteEolConverter(eolConversion);
            return true;
        }

        static IEolConverter GetConverterFromContent(
            byte[] data, int dataLength, EolConversion eolConversion)
        {
            int[] zerosDistribution = GetZerosDistribution(data, dataLength);

            IEolConverter converter = GetConverterFromZerosDistribution(
                        zerosDistribution, eolConversion);

            if (converter != null)
                return converter;

            return GetBestEolConverterCanditateFromZerosDistribution(
                          zerosDistribution, eolConversion);
        }

        /// <summary>
        /// Slot k holds the count of zeros at offsets k, k+4, k+8 and so on. When the data is
        /// longer than MAX_LENGTH_TO_CHECK, only the first 1000 bytes are scanned. Otherwise
        /// dataLength - 1 bytes are scanned, which skips the final byte. A dataLength of 0 or 1
        /// scans nothing and leaves every count at zero.
        /// </summary>
        static int[] GetZerosDistribution(byte[] data, int dataLength)
        {
            int[] zerosDistribution = new int[4];

            int length = MAX_LENGTH_TO_CHECK < dataLength
                    ? MAX_LENGTH_TO_CHECK
                    : dataLength - 1;
            for (int i = 0; i < length; i++)
            {
                if (data[i] != 0x00)
                    continue;

                zerosDistribution[i % 4]++;
            }

            return zerosDistribution;
        }

        /// <summary>
        /// Matches clean patterns. Zeros only in even slots give UTF-16 big-endian, and zeros only
        /// in odd slots give little-endian. Zeros in slots 0 and 1 with slot 3 empty give UTF-32
        /// big-endian, the mirror image gives little-endian, and no zeros at all give single-byte.
        /// For counts {0, 7, 0, 7}, the first test fails, slot 3 is nonzero and slots 0 and 2 are
        /// empty, so the result is UTF-16 little-endian. Null means the pattern is mixed.
        /// </summary>
        static IEolConverter GetConverterFromZerosDistribution(
            int[] zerosDistribution, EolConversion eolConversion)
        {
            if (zerosDistribution[0] > 0)
            {
                if (zerosDistribution[1] == 0 && zerosDistribution[3] == 0)
                    return new Utf16Converter(eolConversion, true);

                if (zerosDistribution[3] == 0)
                    return new Utf32Converter(eolConversion, true);

                return null;
            }

            if (zerosDistribution[3] > 0)
            {
                if (zerosDistribution[0] == 0 && zerosDistribution[2] == 0)
                    return new Utf16Converter(eolConversion, false);

                if (zerosDistribution[0] == 0)
                    return new Utf32Converter(eolConversion, false);

                return null;
            }

            if (zerosDistribution[1] > 0)
            {
                if (zerosDistribution[0] == 0 && zerosDistribution[2] == 0)
                    return new Utf16Converter(eolConversion, false);
                return null;
            }

            if (zerosDistribution[2] > 0)
            {
                if (zerosDistribution[1] == 0 && zerosDistribution[3] == 0)
                    return new Utf16Converter(eolConversion, true);
                return null;
            }

            return new SingleByteEolConverter(eolConversion);
        }

        /// <summary>
        /// Only reached for mixed patterns, and it always returns a converter. It falls back to
        /// single-byte when every slot has the same count.
        /// </summary>
        static IEolConverter GetBestEolConverterCanditateFromZerosDistribution(
            int[] zeros, EolConversion eolConversion)
        {
            if (zeros[0] == zeros[1] && zeros[1] == zeros[2] && zeros[2] == zeros[3])
            {
                return new SingleByteEolConverter(eolConversion);
            }

            int minZeros = Math.Min(zeros[0], Math.Min(zeros[1], Math.Min(zeros[2], zeros[3])));
            int maxZeros = Math.Max(zeros[0], Math.Max(zeros[1], Math.Max(zeros[2], zeros[3])));

            // If the largest slot has more than four times the zeros of the smallest, the data is
            // treated as single-byte. Otherwise the slot pattern picks a width and byte order. For
            // counts {10, 12, 30, 40}: 10 * 4 is not below 40, slot 0 is the minimum and slot 3
            // the maximum, and 12 * 2 < 30, so UTF-32 little-endian is chosen.
            if (minZeros * 4 < maxZeros)
            {
                return new SingleByteEolConverter(eolConversion);
            }
            // preffer BOM-less utf-32le/utf-16le
            else if (zeros[0] == minZeros && zeros[3] == maxZeros)
            {
                //[xx 00 00 00]
                //[0D 00 0A 00]
                if (zeros[1] * 2 < zeros[2])
                    return new Utf32Converter(eolConversion, false);

                //[0D 00 0A 00]
                //[00 0D 00 0A]
                return new Utf16Converter(eolConversion, false);
            }
            // preffer BOM-less utf-32be/utf-16be
            else if (zeros[3] == minZeros && zeros[0] == maxZeros)
            {
                //[00 _0 00 00]
                if (zeros[2] * 2 < zeros[1])
                    return new Utf32Converter(eolConversion, true);

                //[00 0D 00 0A]
                //[0D 00 0A 00]
                return new Utf16Converter(eolConversion, true);
            }
            else if (zeros[0] == minZeros || zeros[2] == minZeros)
                return new Utf16Converter(eolConversion, false);

            // Reached when neither slot 0 nor slot 2 holds the minimum, so the fewest zeros sit in
            // an odd slot.
            return new Utf16Converter(eolConversion, true);
        }

        const int MAX_LENGTH_TO_CHECK = 1000;
    }

    /// <summary>
    /// Rewrites every CR, LF and CR LF in byte data as the target EOL and copies all other bytes
    /// unchanged. A CR LF pair yields a single EOL even when it is split across two Convert calls,
    /// because the pending-CR flag lives in the instance.
    /// </summary>
    class SingleByteEolConverter : IEolConverter
    {
        internal SingleByteEolConverter(EolConversion conversion)
        {
            mNewEol = BuildEol(conversion);
        }

        public void Convert(byte[] data, int dataLength, Stream writer)
        {
            for (int i = 0; i < dataLength; i++)
            {
                byte ch = data[i];

                //pretty much the only character (the only one in utf8) that 
                //can change the content based upon its position
                switch (ch)
                {
                    case CRASCII:
                        mbConsumeNextCharIfLineFeed = true;
                        writer.Write(mNewEol, 0, mNewEol.Length);
                        break;
                    case LFASCII:
                        // An LF right after a CR is dropped because the CR already wrote the EOL,
                        // while a bare LF writes one. Input a, CR, CR, LF therefore becomes a,
                        // EOL, EOL.
                        if (mbConsumeNextCharIfLineFeed)
                        {
                            mbConsumeNextCharIfLineFeed = false;
                            continue;
                        }

                        writer.Write(mNewEol, 0, mNewEol.Length);
                        break;
                    default:
                        mbConsumeNextCharIfLineFeed = false;
                        writer.WriteByte(ch);
                        break;
                }
            }
        }

        /// <summary>
        /// Nothing is buffered, so nothing is returned. A pending CR flag is simply left set.
        /// </summary>
        public void Flush(Stream writer, out byte[] flushedData, out int flushedDataLength)
        {
            flushedData = null;
            flushedDataLength = 0;
        }

        internal static Exception BuildNotSupportedConversion(EolConversion conversion)
        {
            return new Exception(string.Format(
                "Not supported eol conversion {0}", conversion));
        }

        /// <summary>
        /// Auto uses Environment.NewLine encoded as UTF-8. Any other unlisted value, such as None,
        /// makes the constructor throw.
        /// </summary>
        byte[] BuildEol(EolConversion conversion)
        {
            switch (conversion)
            {
                case EolConversion.CR:
                    return new byte[] { CRASCII };
                case EolConversion.LF:
                    return new byte[] { LFASCII };
                case EolConversion.CRLF:
                    return new byte[] { CRASCII, LFASCII };
                case EolConversion.Auto:
                    return System.Text.Encoding.UTF8.GetBytes(
                        Environment.NewLine);
            }

            throw BuildNotSupportedConversion(conversion);
        }

        internal const byte CRASCII = 0x0D;
        internal const byte LFASCII = 0x0A;
        byte[] mNewEol;
        /// <summary>
        /// Set after a CR and cleared by any other byte, so only an LF that immediately follows a
        /// CR is swallowed.
        /// </summary>
        bool mbConsumeNextCharIfLineFeed = false;
    }
}
