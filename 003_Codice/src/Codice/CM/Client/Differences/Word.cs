/*
 * Holds a piece of text with its start and end positions. Words compare equal by the hash code of
 * their text, which is computed once and cached.
 */
namespace Codice.CM.Client.Differences
{
    public class Word
    {
        public Word(int initial, int end, string word)
        {
            mInitialPosition = initial;
            mEndPosition = end;
            mWordContent = word;
        }

        public int InitialPosition
        {
            get { return mInitialPosition; }
        }

        public int EndPosition
        {
            get { return mEndPosition; }
        }

        public string WordContent
        {
            get { return mWordContent; }
        }

        public override int GetHashCode()
        {
            if (mHashCodeToCompare == -1)
                mHashCodeToCompare = mWordContent.GetHashCode();

            return mHashCodeToCompare;
        }

        /// <summary>
        /// Positions play no part in equality, so two words with the same text at different
        /// positions are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            Word word = obj as Word;

            if (word == null)
                return false;

            return GetHashCode() == word.GetHashCode();
        }

        private int mHashCodeToCompare = -1;
        private int mInitialPosition;
        private int mEndPosition;
        private string mWordContent;
    }
}
