/*
 * Stores a line's text and the comparison method chosen for it, and gives subclasses static
 * helpers that turn text into the form that is actually compared. CalculateComparableContent first
 * replaces every NUL with a fixed substitute character, then strips characters using the row of
 * mCharsToStrip whose index is the method's integer value; any other method gets the text with
 * only NULs replaced.
 */
namespace Codice.CM.Client.Differences {

    public abstract class BaseLine
    {
        protected BaseLine(
            string content,
            ComparisonMethodTypes comparisonMethod)
        {
            mContent = content;
            mComparisonMethod = comparisonMethod;
        }

        public string Content
        {
            get { return mContent; }
        }

        public override string ToString()
        {
            return mContent;
        }

        protected static string CalculateComparableContent(
            string content,
            ComparisonMethodTypes comparisonMethod)
        {
            string contentWithoutNonPrintableChars =
                content.Replace('\0', c_NonPrintableCharSafeReplacement);

            switch (comparisonMethod)
            {
                case ComparisonMethodTypes.IgnoreEol:
                case ComparisonMethodTypes.IgnoreEolWhiteSpaces:
                    // Trim removes the row's characters from both ends of the text, not only from
                    // the end.
                    return contentWithoutNonPrintableChars.Trim(mCharsToStrip[(int)comparisonMethod]);

                case ComparisonMethodTypes.IgnoreWhiteSpaces:
                    return GetContentWithoutSpaces(contentWithoutNonPrintableChars);
            }

            return contentWithoutNonPrintableChars;
        }

        /// <summary>
        /// Each char is cast to byte, so only its low eight bits survive; the array always has the
        /// same length as the string.
        /// </summary>
        protected static byte[] GetRawBytes(string source)
        {
            int nLen = source.Length;
            byte[] bytes = new byte[nLen];

            for (int i = 0, len = nLen; i < len; i++)
            {
                bytes[i] = (byte)source[i];
            }
            return bytes;
        }

        /// <summary>
        /// Walks back over trailing CR, LF, NUL and substitute characters, collecting CR and LF in
        /// their order into eol, then trims what is left and re-appends eol. Example: "  a\t\r\n"
        /// keeps "  a\t", trims it, then adds "\r\n"; text made only of line breaks comes back
        /// unchanged.
        /// </summary>
        static string GetContentWithoutSpaces(string content)
        {
            string eol = string.Empty;
            for (int i = content.Length - 1; i >= 0; i--)
            {
                var c = content[i];
                if (c == '\r' || c == '\n')
                {
                    eol = c.ToString() + eol;
                    continue;
                }

                if (c == 0 || c == c_NonPrintableCharSafeReplacement)
                    continue;

                content = content.Substring(0, i + 1);
                break;
            }

            if (content == eol)
                return content;

            return content.Trim(
                mCharsToStrip[(int)ComparisonMethodTypes.IgnoreWhiteSpaces]) + eol;
        }

        const char c_NonPrintableCharSafeReplacement = 'ý';

        protected string mContent;
        protected ComparisonMethodTypes mComparisonMethod;

        /// <summary>
        /// Rows are picked by casting ComparisonMethodTypes to int, so their order must follow the
        /// enum's values.
        /// </summary>
        protected static readonly char[][] mCharsToStrip = new char[][]
        {
            new char[] { '\r', '\n' },
            new char[] { ' ', '\t' },
            new char[] { ' ', '\t', '\r', '\n' },
            new char[] { },
        };
    }
}
