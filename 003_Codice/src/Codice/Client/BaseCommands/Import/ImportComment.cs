namespace Codice.Client.BaseCommands.Import
{
    public static class ImportComment
    {
        public static string GetComment(string comment)
        {
            return CutComment(comment, COMMENT_MAX_LENGTH);
        }

        /// <summary>
        /// Cuts to at most maxLength chars. For example, with 1000 and a high surrogate at index
        /// 999, the result is 999 chars long.
        /// </summary>
        public static string CutComment(string comment, int maxLength)
        {
            // A null comment throws here.
            if (comment.Length <= maxLength)
                return comment;

            int cutLength = maxLength;

            // If cutting in the middle of a surrogate pair, cut before
            // the high surrogate
            if (char.IsHighSurrogate(comment[maxLength - 1]))
                cutLength--;

            return comment.Substring(0, cutLength);
        }

        const int COMMENT_MAX_LENGTH = 1000;
    }
}
