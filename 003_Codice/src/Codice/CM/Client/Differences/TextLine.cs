/*
 * Represents one line of a text file together with the encoding used to turn it back into bytes. A
 * line is built from a string or from raw bytes, which are decoded with the encoding or, when
 * there is none, byte by byte into chars. Line-end characters stay part of the content. Equality
 * and hashing use a cached hash of the content as normalized for the comparison method. A
 * LineComparable of precomputed words can be parked on the line for later use.
 */
using System.Text;

namespace Codice.CM.Client.Differences
{
    public class TextLine : BaseLine, IDiffLine
    {
        public TextLine(string content) :
            this(content, ComparisonMethodTypes.NotIgnore, null)
        {
        }

        public TextLine(byte[] binaryContent, int length, 
            ComparisonMethodTypes comparisonMethod, Encoding encoding) :
            this(GetContent(binaryContent, length, encoding), comparisonMethod, encoding)
        {
        }

        public TextLine(string content, ComparisonMethodTypes comparisonMethod, Encoding encoding) :
            base(content, comparisonMethod)
        {
            mEncoding = encoding;
        }

        public bool IsDeleted
        {
            get
            {
                if (Content.Length > 2 && Content[0] == '\u00ff' && Content[1] == '\u00ff')
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Hashes the comparison-method content, as Equals does, so lines that are equal have
        /// the same hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return GetComparisonHashCode();
        }

        /// <summary>
        /// True when the last character is \r or \n; an empty line has no line end.
        /// </summary>
        public static bool HasEol(string line)
        {
            if (line.Length == 0)
                return false;

            char lastChar = line[line.Length - 1];
            return (lastChar == '\r' || lastChar == '\n');
        }

        /// <summary>
        /// Returns the trailing line end: "ab\r\n" gives \r\n, "ab\n" gives \n, "ab\r" gives \r,
        /// and "ab" or an empty string gives an empty string.
        /// </summary>
        public static string GetEolFromString(string line)
        {
            if (line.Length == 0)
                return string.Empty;

            char lastChar = line[line.Length - 1];

            if (lastChar == '\r')
                return "\r";

            if (lastChar != '\n')
                return string.Empty;

            if (line.Length > 1 && line[line.Length - 2] == '\r')
                return "\r\n";

            return "\n";
        }

        private static string GetContent(byte[] binaryContent, int length, Encoding encoding)
        {
            if (encoding != null)
                return encoding.GetString(binaryContent, 0, length);

            return GetRawString(binaryContent, 0, length);
        }

        /// <summary>
        /// Maps each byte to the char with the same numeric value, so 0xE9 becomes U+00E9.
        /// </summary>
        private static string GetRawString(byte[] target, int start, int len)
        {
            char[] charData = new char[len];
            for (int i = 0; i < len; ++i)
            {
                charData[i] = (char)target[start + i];
            }

            return new string(charData, 0, len);
        }

        /// <summary>
        /// The forced line end is appended before encoding, so it is written in the line's encoding
        /// too.
        /// </summary>
        public byte[] GetRawContent(bool includeEncodingPreamble, string forcedEol)
        {
            string c = mContent + forcedEol;
            
            if (mEncoding == null)
                return GetRawBytes(c);

            return GetPreambledContent(c, includeEncodingPreamble);
        }

        /// <summary>
        /// Resets the cached hash, because the hash depends on the comparison method.
        /// </summary>
        public void SetComparisonMethodType(ComparisonMethodTypes comparisonMethod)
        {
            mComparisonMethod = comparisonMethod;
            mComparisonHashCode = -1;
        }

        /// <summary>
        /// Two lines are equal when their comparison hashes match, so differences that the
        /// comparison method ignores do not count.
        /// </summary>
        public override bool Equals(object obj)
        {
            TextLine line = obj as TextLine;
            if (line == null)
                return false;

            return GetComparisonHashCode() == line.GetComparisonHashCode();
        }

        /// <summary>
        /// TextBlockGroup takes this list and clears it, so a cached list is consumed once.
        /// </summary>
        public void CachePrecalculatedWords(LineComparable lineByWords)
        {
            mPrecalculatedWords = lineByWords;
        }

        public LineComparable GetPrecalculatedWords()
        {
            return mPrecalculatedWords;
        }

        public void CleanPrecalculatedWords()
        {
            mPrecalculatedWords = null;
        }

        internal void SetEncoding(Encoding encoding)
        {
            mEncoding = encoding;
        }

        internal Encoding GetEncoding()
        {
            return mEncoding;
        }

        internal ComparisonMethodTypes GetComparisonMethod()
        {
            return mComparisonMethod;
        }

        /// <summary>
        /// The preamble is placed in front only when requested and when the encoding has one.
        /// </summary>
        private byte[] GetPreambledContent(string content, bool includePreamble)
        {
            byte[] bytesNoPreamble = mEncoding.GetBytes(content);

            if (!includePreamble)
                return bytesNoPreamble;

            byte[] preamble = mEncoding.GetPreamble();
            if (preamble.Length == 0)
                return bytesNoPreamble;

            byte[] result = new byte[bytesNoPreamble.Length + preamble.Length];
            preamble.CopyTo(result, 0);
            bytesNoPreamble.CopyTo(result, preamble.Length);
            return result;
        }

        /// <summary>
        /// -1 marks the hash as not yet computed; on first use it is filled from the string hash of
        /// the comparable content.
        /// </summary>
        private int GetComparisonHashCode()
        {
            if (mComparisonHashCode == -1)
            {
                mComparisonHashCode = CalculateComparableContent(
                    Content, mComparisonMethod).GetHashCode();
            }

            return mComparisonHashCode;
        }

        private Encoding mEncoding;
        private LineComparable mPrecalculatedWords;
        private int mComparisonHashCode = -1;
    }
}
