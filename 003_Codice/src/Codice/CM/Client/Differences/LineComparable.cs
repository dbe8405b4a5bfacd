/*
 * Wraps one line of text as a diffable sequence of tokens. The token list is built lazily on first
 * access to NumElements or GetElement. Leading and trailing characters that the comparison method
 * ignores are trimmed first. The rest is split either into single characters or into words and
 * separators, and each token records its start and end index in the line. Whole-line equality is
 * handled separately: it compares a cached comparable-content string computed for the comparison
 * method.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Codice.CM.Client.Differences
{
    public class LineComparable : BaseLine, IDiffComparable
    {
        public LineComparable(string content, ComparisonMethodTypes comparisonMethod, bool bByChars) :
            base(content, comparisonMethod)
        {
            mbByChars = bByChars;
        }

        /// <summary>
        /// Reading the count builds and caches the token list on first use; GetElement shares the
        /// same cache.
        /// </summary>
        public int NumElements
        {
            get
            {
                if (mWords == null)
                    mWords = GenerateWords(mContent, mComparisonMethod, mbByChars);

                return mWords.Count;
            }
        }

        public object GetElement(int index)
        {
            if (mWords == null)
                mWords = GenerateWords(mContent, mComparisonMethod, mbByChars);

            return mWords[index];
        }

        /// <summary>
        /// Compares whole lines by their comparable content, not token by token; anything that is
        /// not a LineComparable is unequal.
        /// </summary>
        public bool Equals(IDiffComparable element)
        {
            LineComparable comparable = element as LineComparable;

            if (comparable == null)
                return false;

            return GetComparableContent() == comparable.GetComparableContent();
        }

        string GetComparableContent()
        {
            if (mComparableContent == null)
                mComparableContent = CalculateComparableContent(mContent, mComparisonMethod);

            return mComparableContent;
        }

        /// <summary>
        /// Null or empty content, and content made only of ignored characters, yields an empty
        /// list. The table of characters to strip is indexed by the comparison method's numeric
        /// value.
        /// </summary>
        static List<Word> GenerateWords(string content, 
            ComparisonMethodTypes comparisonMethod,
            bool bByChars)
        {
            if (content == null) return new List<Word>(0);
            if (content.Length == 0) return new List<Word>(0);

            char[] charsToIgnored = mCharsToStrip[(int)comparisonMethod];

            int initialValidPosition = ObtainTheFirstValidPosition(content, charsToIgnored);
            if (initialValidPosition == -1)
                return new List<Word>(0);

            int endValidPosition = ObtainTheLastValidPosition(content, charsToIgnored);

            if (bByChars)
                return GenerateCharWords(content, initialValidPosition, endValidPosition);

            return GenerateWords(content, initialValidPosition, endValidPosition);
        }

        static bool IsIgnoredChar(char c, char[] charsToIgnored)
        {
            foreach (char charToIgnore in charsToIgnored)
            {
                if (c == charToIgnore) return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the index of the first character not in the ignore set, 0 when the set is null
        /// or empty, or -1 when every character is ignored.
        /// </summary>
        static int ObtainTheFirstValidPosition(string text, char[] charsToIgnored)
        {
            if (charsToIgnored == null || charsToIgnored.Length == 0)
                return 0;

            for (int i = 0; i < text.Length; i++)
            {
                if (!IsIgnoredChar(text[i], charsToIgnored))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Mirrors the first-position search, scanning from the end; with no ignore set it returns
        /// the last index.
        /// </summary>
        static int ObtainTheLastValidPosition(string text, char[] charsToIgnored)
        {
            if (charsToIgnored == null || charsToIgnored.Length == 0)
                return text.Length - 1;

            for (int i = text.Length - 1; i >= 0; i--)
            {
                if (!IsIgnoredChar(text[i], charsToIgnored))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Produces one token per character, with equal start and end indexes.
        /// </summary>
        static List<Word> GenerateCharWords(string content, int initial, int end)
        {
            List<Word> textWords = new List<Word>();
            for (int i = initial; i <= end; i++)
                textWords.Add(new Word(i, i, content[i].ToString()));
            return textWords;
        }

        /// <summary>
        /// Letters, digits, underscore and characters above 127 build up a word. Every other
        /// character is a separator token of its own, except that adjacent spaces and tabs merge
        /// into one token. For "a  b+c" the tokens are "a" (0-0), "  " (1-2), "b" (3-3), "+" (4-4)
        /// and "c" (5-5).
        /// </summary>
        static List<Word> GenerateWords(string content, int initialValidPosition, int endValidPosition)
        {
            List<Word> textWords = new List<Word>();
            StringBuilder buffer = new StringBuilder();

            buffer.Append(content[initialValidPosition]);

            char prevChar = content[initialValidPosition];
            int wordInitialPosition = initialValidPosition;

            for (int i = initialValidPosition + 1; i <= endValidPosition; i++)
            {
                char charAtPosition = content[i];

                // A separator closes the current token unless both it and the previous character
                // are spaces or tabs.
                if (IsSeparator(charAtPosition))
                {
                    if(!IsSpace(charAtPosition) || !IsSpace(prevChar))
                    {
                        Word word = new Word(wordInitialPosition, i - 1, buffer.ToString());

                        textWords.Add(word);
                        wordInitialPosition = i;

                        buffer = new StringBuilder();
                    }
                }
                else if(IsSeparator(prevChar))
                {
                    if (!IsSpace(prevChar) || !IsSpace(charAtPosition))
                    {
                        Word word = new Word(wordInitialPosition, i - 1, buffer.ToString());

                        textWords.Add(word);
                        wordInitialPosition = i;

                        buffer = new StringBuilder();
                    }
                }

                buffer.Append(charAtPosition);
                prevChar = charAtPosition;
            }

            // The final token runs up to the last valid position and is always added, so a
            // non-empty trimmed line yields at least one token.
            Word lastWord = new Word(wordInitialPosition, 
                endValidPosition, buffer.ToString());

            textWords.Add(lastWord);

            return textWords;
        }

        static bool IsSpace(char c)
        {
            return c == '\t' || c == ' ';
        }

        /// <summary>
        /// Only ASCII characters other than letters, digits and underscore count as separators; any
        /// character above 127 is treated as part of a word.
        /// </summary>
        static bool IsSeparator(char c)
        {
            if (c >= 'A' && c <= 'Z') return false;
            if (c >= '0' && c <= '9') return false;
            if (c == '_') return false;
            if (c >= 'a' && c <= 'z') return false;
            if (c > 127) return false;
            return true;
        }

        IList mWords;
        bool mbByChars;

        string mComparableContent;
    }
}
