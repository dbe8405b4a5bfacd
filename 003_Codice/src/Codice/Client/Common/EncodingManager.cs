/*
 * Detects the text encoding of files and streams, and converts between Encoding objects,
 * EncodingType values and short uppercase type keys. Detection reads at most the first 8192 bytes,
 * checks for a byte order mark first and then scans for multi-byte UTF-8. When neither decides,
 * the detection methods return null or None, and CalcFileEncoding falls back to a supplied
 * encoding and then to the system default. GetEncodingFromType(string) and GetTypeFromEncoding
 * translate the TEXT_ENCODING_* keys in both directions and pass any other name through as a web
 * name. BOM-less UTF-8, big-endian UTF-32 and the default encoding are created lazily and cached,
 * so the same instances come back each time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Codice.Client.Common
{
    public class EncodingManager
    {
        /// <summary>
        /// Precedence: a null file name returns fallbackEncoding as is, even when it is null. A
        /// Windows symlink is treated as UTF-16 little endian without reading the file. Otherwise
        /// the order is detection, then the fallback, then DefaultEncoding. For example, a
        /// pure-ASCII file detects as None, so with a null fallback the result is DefaultEncoding.
        /// </summary>
        public static Encoding CalcFileEncoding(
            string fileName,
            Encoding fallbackEncoding,
            bool isWindowsSymlink)
        {
            if (fileName == null)
                return fallbackEncoding;

            if (isWindowsSymlink)
            {
                return Encoding.Unicode;
            }

            Encoding encoding = GetEncoding(fileName);

            if (encoding != null)
                return encoding;

            // If encoding cannot be detected, return encoding property (if exists)
            // or finally return default encoding
            if (fallbackEncoding != null)
                return fallbackEncoding;

            return DefaultEncoding;
        }

        public static Encoding DefaultEncoding
        {
            get
            {
                // Computed on first access and then kept for the process. GetTypeFromEncoding
                // relies on receiving this same instance back.
                if (mDefaultEncoding == null)
                {
                    mDefaultEncoding = GetDefaultEncoding();
                }

                return mDefaultEncoding;
            }
        }

        public static Encoding UTF8WithoutBOM
        {
            get
            {
                if (mUTF8WithoutBOM == null)
                {
                    // Passing false omits the preamble, so text written with this instance starts
                    // without EF BB BF.
                    mUTF8WithoutBOM = new UTF8Encoding(false);
                }

                return mUTF8WithoutBOM;
            }
        }

        public static Encoding UTF32BE
        {
            get
            {
                if (mUTF32BE == null)
                {
                    // The arguments select big-endian byte order and the emission of a byte order
                    // mark.
                    mUTF32BE = new UTF32Encoding(true, true);
                }

                return mUTF32BE;
            }
        }

        /// <summary>
        /// Returns null when the file is missing, empty or unreadable, or when it has no BOM and no
        /// multi-byte UTF-8 content.
        /// </summary>
        public static Encoding GetEncoding(string fileName)
        {
            byte[] data = GetDataForEncodingDetectionFromFile(fileName);
            return GetEncodingFromType(GetEncodingType(data));
        }

        /// <summary>
        /// Disposing the StreamReader also closes the given stream. Failures, such as a stream that
        /// can't report its Length, yield null.
        /// </summary>
        public static Encoding GetEncoding(Stream stream)
        {
            byte[] data = GetDataForEncodingDetectionFromStream(stream);
            return GetEncodingFromType(GetEncodingType(data));
        }

        /// <summary>
        /// Maps each enum value to its key; any value not listed gives NONE.
        /// </summary>
        public static string GetEncodingTypeString(EncodingType type)
        {
            switch (type)
            {
                case EncodingType.None:
                    return TEXT_ENCODING_NONE;
                case EncodingType.Ansi:
                    return TEXT_ENCODING_ANSI;
                case EncodingType.Ascii:
                    return TEXT_ENCODING_ASCII;
                case EncodingType.Utf7:
                    return TEXT_ENCODING_UTF7;
                case EncodingType.Utf8:
                    return TEXT_ENCODING_UTF8;
                case EncodingType.Utf8WithBom:
                    return TEXT_ENCODING_UTF8_WITH_BOM;
                case EncodingType.Utf16LittleEndian:
                    return TEXT_ENCODING_UTF16_LITTLE_ENDIAN;
                case EncodingType.Utf16BigEndian:
                    return TEXT_ENCODING_UTF16_BIG_ENDIAN;
                case EncodingType.Utf32LittleEndian:
                    return TEXT_ENCODING_UTF32_LITTLE_ENDIAN;
                case EncodingType.Utf32BigEndian:
                    return TEXT_ENCODING_UTF32_BIG_ENDIAN;
                default:
                    return TEXT_ENCODING_NONE;
            }
        }

        /// <summary>
        /// The BOM takes priority over the content scan. For example, EF BB BF followed by accented
        /// text gives Utf8WithBom, not Utf8.
        /// </summary>
        public static EncodingType GetEncodingType(byte[] data)
        {
            if (data == null)
                return EncodingType.None;

            EncodingType bomEncodingType = GetEncodingFromBOM(data, data.Length);

            if (bomEncodingType != EncodingType.None)
                return bomEncodingType;

            return GetEncodingFromContent(data);
        }

        /// <summary>
        /// Sorted by DisplayName with EncodingNameComparer, which compares by the current culture.
        /// </summary>
        public static List<EncodingUserInfo> GetSystemEncodings()
        {
            List<EncodingUserInfo> result = EncodingUserInfo.GetEncodings();

            result.Sort(new EncodingNameComparer());
            return result;
        }

        /// <summary>
        /// Recognises the same six keys that GetPredefinedEncodings returns, so the two lists must
        /// change together. Matching ignores case because of ToUpper, which also means a null name
        /// throws. ANSI, UTF8BOM and the UTF-32 keys are not predefined.
        /// </summary>
        public static bool IsPredefinedEncoding(string encodingName)
        {
            switch (encodingName.ToUpper())
            {
                case TEXT_ENCODING_NONE:
                case TEXT_ENCODING_ASCII:
                case TEXT_ENCODING_UTF16_BIG_ENDIAN:
                case TEXT_ENCODING_UTF16_LITTLE_ENDIAN:
                case TEXT_ENCODING_UTF7:
                case TEXT_ENCODING_UTF8:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// A new array is built on each call, so a caller that modifies it doesn't affect later
        /// calls.
        /// </summary>
        public static string[] GetPredefinedEncodings()
        {
            string[] predefinedCharsets =
            {
                TEXT_ENCODING_NONE,
                TEXT_ENCODING_ASCII,
                TEXT_ENCODING_UTF16_BIG_ENDIAN,
                TEXT_ENCODING_UTF16_LITTLE_ENDIAN,
                TEXT_ENCODING_UTF7,
                TEXT_ENCODING_UTF8
            };
            return predefinedCharsets;
        }

        /// <summary>
        /// Produces the predefined keys first, followed by the WebName of every listed system
        /// encoding. Every entry is a name that GetEncodingFromType(string) can resolve.
        /// </summary>
        public static string[] GetEncodingValues()
        {
            List<string> values = new List<string>();
            values.AddRange(GetPredefinedEncodings());

            // The DisplayName order from GetSystemEncodings is replaced here by ordering on
            // EncodingName.
            IEnumerable<Encoding> encodings = GetSystemEncodings()
                .Select((ei) => ei.GetEncoding())
                .OrderBy((e) => e.EncodingName);

            foreach (Encoding encoding in encodings)
                values.Add(encoding.WebName);

            string[] encodingValues = values.ToArray();

            return encodingValues;
        }

        public static Encoding GetEncodingFromType(string type)
        {
            // Null or empty means no encoding, the same as NONE.
            if (type == null || type == string.Empty)
                return null;

            // Keys match case-insensitively, so utf8 gives UTF8WithoutBOM, while UTF8BOM gives the
            // BOM-writing Encoding.UTF8. A name outside the switch, such as windows-1252 or utf-8,
            // goes to Encoding.GetEncoding, which throws ArgumentException for a name it doesn't
            // know.
            switch (type.ToUpper())
            {
                case TEXT_ENCODING_NONE:
                    return null;
                case TEXT_ENCODING_ANSI:
                    return DefaultEncoding;
                case TEXT_ENCODING_ASCII:
                    return Encoding.ASCII;
                case TEXT_ENCODING_UTF16_BIG_ENDIAN:
                    return Encoding.BigEndianUnicode;
                case TEXT_ENCODING_UTF16_LITTLE_ENDIAN:
                    return Encoding.Unicode;
                case TEXT_ENCODING_UTF7:
                    return Encoding.UTF7;
                case TEXT_ENCODING_UTF8:
                    return UTF8WithoutBOM;
                case TEXT_ENCODING_UTF8_WITH_BOM:
                    return Encoding.UTF8;
                case TEXT_ENCODING_UTF32_LITTLE_ENDIAN:
                    return Encoding.UTF32;
                case TEXT_ENCODING_UTF32_BIG_ENDIAN:
                    return UTF32BE;
            }

            // LEGACY encodings
            return Encoding.GetEncoding(type);
        }

        /// <summary>
        /// Every EncodingType that detection can return is mapped here. Any other value throws
        /// through CreateException with the enum name.
        /// </summary>
        public static Encoding GetEncodingFromType(EncodingType type)
        {
            switch (type)
            {
                case EncodingType.None:
                    return null;
                case EncodingType.Ansi:
                    return Encoding.Default;
                case EncodingType.Ascii:
                    return Encoding.ASCII;
                case EncodingType.Utf16BigEndian:
                    return Encoding.BigEndianUnicode;
                case EncodingType.Utf16LittleEndian:
                    return Encoding.Unicode;
                case EncodingType.Utf7:
                    return Encoding.UTF7;
                case EncodingType.Utf8:
                    return UTF8WithoutBOM;
                case EncodingType.Utf8WithBom:
                    return Encoding.UTF8;
                case EncodingType.Utf32BigEndian:
                    return UTF32BE;
                case EncodingType.Utf32LittleEndian:
                    return Encoding.UTF32;
                default:
                    throw CreateException(type.ToString());
            }
        }

        /// <summary>
        /// Encoding has no == operator, so these tests compare references; only the exact static or
        /// cached instances map back to keys. The checks run in order, so an instance equal to
        /// DefaultEncoding reports ANSI before any later test. Any other encoding, such as
        /// Encoding.UTF32, returns its WebName, which GetEncodingFromType(string) resolves through
        /// Encoding.GetEncoding.
        /// </summary>
        public static string GetTypeFromEncoding(Encoding encoding)
        {
            if (encoding == null)
                return TEXT_ENCODING_NONE;

            if (encoding == DefaultEncoding)
                return TEXT_ENCODING_ANSI;

            if (encoding == Encoding.ASCII)
                return TEXT_ENCODING_ASCII;

            if (encoding == Encoding.BigEndianUnicode)
                return TEXT_ENCODING_UTF16_BIG_ENDIAN;

            if (encoding == Encoding.Unicode)
                return TEXT_ENCODING_UTF16_LITTLE_ENDIAN;

            if (encoding == Encoding.UTF7)
                return TEXT_ENCODING_UTF7;

            if (encoding == UTF8WithoutBOM)
                return TEXT_ENCODING_UTF8;

            if (encoding == Encoding.UTF8)
                return TEXT_ENCODING_UTF8_WITH_BOM;

            return encoding.WebName;
        }

        static Exception CreateException(string encodingName)
        {
            return new Exception(string.Format(
                "Encoding error {0}", encodingName));
        }

        /// <summary>
        /// A missing file and any exception both give null, which callers treat the same as
        /// undetectable content.
        /// </summary>
        static byte[] GetDataForEncodingDetectionFromFile(string fileName)
        {
            try
            {
                if (!File.Exists(fileName))
                    return null;

                // The reader only opens the file; bytes are read straight from BaseStream, so no
                // decoding happens before detection.
                using (StreamReader reader = new StreamReader(fileName))
                {
                    return GetDataForEncodingDetection(reader);
                }
            }
            catch
            {
                return null;
            }
        }

        static byte[] GetDataForEncodingDetectionFromStream(Stream stream)
        {
            try
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    return GetDataForEncodingDetection(reader);
                }
            }
            catch
            {
                return null;
            }
        }

        static byte[] GetDataForEncodingDetection(StreamReader reader)
        {
            // Caps the sample at MAX_CHECK_SIZE. A 20000-byte file yields its first 8192 bytes,
            // and a 100-byte file yields all 100. An empty source returns null, which
            // GetEncodingType maps to None.
            int dataLength = (int)Math.Min(reader.BaseStream.Length, MAX_CHECK_SIZE);

            if (dataLength == 0)
                return null;

            byte[] data = new byte[dataLength];
            reader.BaseStream.Read(data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// UTF-32 little endian is tested before UTF-16 little endian because its mark FF FE 00 00
        /// begins with the UTF-16 mark FF FE. So FF FE 00 00 gives Utf32LittleEndian, while FF FE
        /// 41 00 gives Utf16LittleEndian. Fewer than 2 bytes always gives None.
        /// </summary>
        public static EncodingType GetEncodingFromBOM(
            byte[] data, int dataLength)
        {
            if (data == null || dataLength < 2)
                return EncodingType.None;

            // 2 bytes
            if (dataLength == 2)
            {
                // Two bytes are only enough for a UTF-16 mark.
                if (IsUtf16BigEndianBOM(data))
                    return EncodingType.Utf16BigEndian;
                if (IsUtf16LittleEndianBOM(data))
                    return EncodingType.Utf16LittleEndian;
            }

            // 3 bytes (the UTF-7 mark takes 4)
            if (dataLength == 3)
            {
                if (IsUtf8BOM(data))
                    return EncodingType.Utf8WithBom;
            }

            // 4 bytes
            if (dataLength >= 4 && IsUtf32LittleEndianBOM(data))
                return EncodingType.Utf32LittleEndian;
            // The big-endian mark 00 00 FE FF starts with zeros, so it can't be confused with
            // either UTF-16 mark.
            if (dataLength >= 4 && IsUtf32BigEndianBOM(data))
                return EncodingType.Utf32BigEndian;

            // 2 bytes or more
            if (IsUtf16LittleEndianBOM(data))
                return EncodingType.Utf16LittleEndian;
            if (IsUtf16BigEndianBOM(data))
                return EncodingType.Utf16BigEndian;

            // 3 bytes or more
            if (IsUtf8BOM(data))
                return EncodingType.Utf8WithBom;
            // UTF-7 is tested last and only with at least four bytes, because IsUtf7BOM reads
            // data[3].
            if (dataLength >= 4 && IsUtf7BOM(data))
                return EncodingType.Utf7;

            // too far we are
            return EncodingType.None;
        }

        /// <summary>
        /// Matches 2B 2F 76 followed by 38, 39, 2B or 2F.
        /// </summary>
        static bool IsUtf7BOM(byte[] data)
        {
            if (data[0] != 0x2B)
                return false;

            if (data[1] != 0x2F || data[2] != 0x76)
                return false;

            return data[3] == 0x38 ||
                   data[3] == 0x39 ||
                   data[3] == 0x2B ||
                   data[3] == 0x2F;
        }

        static bool IsUtf8BOM(byte[] data)
        {
            return data[0] == 0xEF &&
                   data[1] == 0xBB &&
                   data[2] == 0xBF;
        }

        static bool IsUtf16BigEndianBOM(byte[] data)
        {
            return data[0] == 0xFE &&
                   data[1] == 0xFF;
        }

        static bool IsUtf16LittleEndianBOM(byte[] data)
        {
            return data[0] == 0xFF &&
                   data[1] == 0xFE;
        }

        static bool IsUtf32BigEndianBOM(byte[] data)
        {
            return data[0] == 0x00 &&
                   data[1] == 0x00 &&
                   data[2] == 0xFE &&
                   data[3] == 0xFF;
        }

        static bool IsUtf32LittleEndianBOM(byte[] data)
        {
            return data[0] == 0xFF &&
                   data[1] == 0xFE &&
                   data[2] == 0x00 &&
                   data[3] == 0x00;
        }

        /// <summary>
        /// The content scan only recognises UTF-8. ASCII-only text, UTF-16 without a BOM and
        /// single-byte code pages all come back as None.
        /// </summary>
        static EncodingType GetEncodingFromContent(byte[] data)
        {
            if (data == null ||
                data.Length == 0)
                return EncodingType.None;

            if (IsUtf8Content(data, data.Length))
                return EncodingType.Utf8;

            return EncodingType.None;
        }

        /// <summary>
        /// Walks the bytes, classifies each lead byte by its high bits, checks the required
        /// continuation bytes and jumps past the whole sequence. Trace for C3 A9: C3 &amp; E0 = C0
        /// makes it a two-byte lead, and A9 &amp; C0 = 80 is a valid continuation, so i becomes 2,
        /// bUset7 becomes false and the result is true.
        /// </summary>
        static bool IsUtf8Content(byte[] data, int dataLength)
        {
            bool bUset7 = true;

            int i = 0;
            while (i < dataLength)
            {
                byte byte1 = data[i];
                // Positions past the end read as 0, which fails Is10xxxxxx. A sequence cut off by
                // the end of the sample therefore makes the scan return false instead of indexing
                // out of range.
                byte byte2 = (i + 1 >= dataLength) ? BYTE_EMPTY : data[i + 1];
                byte byte3 = (i + 2 >= dataLength) ? BYTE_EMPTY : data[i + 2];
                byte byte4 = (i + 3 >= dataLength) ? BYTE_EMPTY : data[i + 3];

                if (Is11110xxx(byte1))
                {
                    if (!Is10xxxxxx(byte2) ||
                         !Is10xxxxxx(byte3) || !Is10xxxxxx(byte4))
                        return false;

                    i += 4;
                    // bUset7 records whether any multi-byte sequence has been seen yet.
                    bUset7 = false;
                    continue;
                }

                if (Is1110xxxx(byte1))
                {
                    if (!Is10xxxxxx(byte2) || !Is10xxxxxx(byte3))
                        return false;

                    i += 3;
                    bUset7 = false;
                    continue;
                }

                if (Is110xxxx(byte1))
                {
                    if (!Is10xxxxxx(byte2))
                        return false;

                    i += 2;
                    bUset7 = false;
                    continue;
                }

                // A byte matching none of the patterns falls through to the rejection below. That
                // covers a stray continuation byte in 80 to BF and any byte in F8 to FF.
                if (Is0xxxxxxx(byte1))
                {
                    i += 1;
                    continue;
                }

                // not expected then
                return false;
            }

            // For example, 61 62 63 passes every byte as 0xxxxxxx yet returns false, so pure ASCII
            // is reported as None and left to the fallback.
            if (bUset7)
            {
                // only US-7 used, not UTF-8
                // don't override 
                return false;
            }

            // check passed, this is UTF-8
            return true;
        }

        /// <summary>
        /// For example, F0 &amp; F8 = F0 marks a four-byte lead, while F8 &amp; F8 = F8 does not.
        /// </summary>
        static bool Is11110xxx(byte b)
        {
            return (b & BITS_5_MASK) == BYTE_11110xxx;
        }

        static bool Is1110xxxx(byte b)
        {
            return (b & BITS_4_MASK) == BYTE_1110xxxx;
        }

        /// <summary>
        /// For example, C3 &amp; E0 = C0 marks a two-byte lead, while E3 &amp; E0 = E0 does not.
        /// </summary>
        static bool Is110xxxx(byte b)
        {
            return (b & BITS_3_MASK) == BYTE_110xxxxx;
        }

        static bool Is10xxxxxx(byte b)
        {
            return (b & BITS_2_MASK) == BYTE_10xxxxxx;
        }

        static bool Is0xxxxxxx(byte b)
        {
            return (b & BITS_1_MASK) == BYTE_0xxxxxxx;
        }

        static Encoding GetDefaultEncoding()
        {
            // Test if codepage is for instance consistent 65001 = UTF8
            if (Encoding.Default.CodePage == Encoding.UTF8.CodePage)
            {
                // code page was specified but confusingly it's the UTF-8 code page
                // but without a preamble, override
                // See bug submitted at MS Connect: 
                // http://connect.microsoft.com/VisualStudio/feedback/details/645999/

                return new UTF8Encoding(false);
            }

            return Encoding.Default;
        }

        /// <summary>
        /// Keys are uppercase because every lookup uppercases its input before matching.
        /// </summary>
        public const string TEXT_ENCODING_NONE = "NONE";
        internal const string TEXT_ENCODING_ANSI = "ANSI";
        internal const string TEXT_ENCODING_ASCII = "ASCII";
        internal const string TEXT_ENCODING_UTF16_BIG_ENDIAN = "BIGENDIAN";
        internal const string TEXT_ENCODING_UTF16_LITTLE_ENDIAN = "UNICODE";
        internal const string TEXT_ENCODING_UTF32_BIG_ENDIAN = "UTF32BE";
        internal const string TEXT_ENCODING_UTF32_LITTLE_ENDIAN = "UTF32LE";
        internal const string TEXT_ENCODING_UTF7 = "UTF7";
        internal const string TEXT_ENCODING_UTF8 = "UTF8";
        internal const string TEXT_ENCODING_UTF8_WITH_BOM = "UTF8BOM";

        /// <summary>
        /// Each mask keeps exactly the leading bits that its pattern fixes. A byte matches when the
        /// masked value equals the pattern.
        /// </summary>
        const byte BITS_1_MASK = 0x80;  // 1000 0000 in binary.
        const byte BITS_2_MASK = 0xC0;  // 1100 0000 in binary.
        const byte BITS_3_MASK = 0xE0;  // 1110 0000 in binary.
        const byte BITS_4_MASK = 0xF0;  // 1111 0000 in binary.
        const byte BITS_5_MASK = 0xF8;  // 1111 1000 in binary.
        const byte BYTE_0xxxxxxx = 0;   // 0xxx xxxx in binary.
        const byte BYTE_10xxxxxx = 0x80;// 10xx xxxx in binary.
        const byte BYTE_110xxxxx = 0xC0;// 110x xxxx in binary.
        const byte BYTE_1110xxxx = 0xE0;// 1110 xxxx in binary.
        const byte BYTE_11110xxx = 0xF0;// 1111 0xxx in binary.
        const byte BYTE_EMPTY = 0;
        /// <summary>
        /// The maximum number of bytes examined for detection.
        /// </summary>
        const int MAX_CHECK_SIZE = 8192;

        /// <summary>
        /// Null until the matching property is first read, then reused for every later call.
        /// </summary>
        static Encoding mDefaultEncoding = null;
        static Encoding mUTF8WithoutBOM = null;
        static Encoding mUTF32BE = null;
    }
}
