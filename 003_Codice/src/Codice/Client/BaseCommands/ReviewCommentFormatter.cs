/*
 * Formats code review comments into text rows with review id, revision id, raw location and a
 * display line number. CommentLineTranslator turns the stored 0-based location into the 1-based
 * number shown to users. Every resolver returns empty text for entries that are not
 * ReviewCommentInfo.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    internal static class CommentLineTranslator
    {
        /// <summary>
        /// A location that is not a whole number, or is negative, gives empty text. For example,
        /// "0" gives "1", "41" gives "42", and "-3" or "abc" give an empty string.
        /// </summary>
        internal static string Translate(string locationSpec)
        {
            long line;
            if (!long.TryParse(locationSpec, out line) || line < 0)
                return string.Empty;

            // locationSpec is a 0-based index
            // Add 1 to get a 1-based line to show in the GUI
            return (line + 1).ToString();
        }
    }

    public class ReviewCommentFormatter : RepObjectFormatter
    {
        public ReviewCommentFormatter(
            RepositoryInfo repInfo, IList result, string[] fields, string dateFormat)
            : base(repInfo, result, fields, dateFormat)
        {
        }

        public override string[][] Resolve()
        {
            base.Resolve();
            for (int i = 0; i < mFields.Length; i++)
            {
                switch (mFields[i])
                {
                    case "reviewid":
                        ResolveAllFieldInstances(i, ReviewIdResolver);
                        break;
                    case "revisionid":
                        ResolveAllFieldInstances(i, RevisionIdResolver);
                        break;
                    // "location" keeps the stored spec unchanged, while "line" below passes it
                    // through the translator.
                    case "location":
                        ResolveAllFieldInstances(i, LocationResolver);
                        break;
                    case "line":
                        ResolveAllFieldInstances(i, LineResolver);
                        break;
                    default:
                        break;
                }
            }
            return mSolvedFields;
        }
        /// <summary>
        /// The resolvers use as-casts, so a null or foreign entry yields an empty cell instead of
        /// an exception.
        /// </summary>
        static string ReviewIdResolver(object obj)
        {
            ReviewCommentInfo commentInfo = obj as ReviewCommentInfo;
            if (commentInfo == null)
                return string.Empty;

            return commentInfo.ReviewId.ToString();
        }

        static string RevisionIdResolver(object obj)
        {
            ReviewCommentInfo commentInfo = obj as ReviewCommentInfo;
            if (commentInfo == null)
                return string.Empty;

            return commentInfo.RevisionId.ToString();
        }

        static string LocationResolver(object obj)
        {
            ReviewCommentInfo commentInfo = obj as ReviewCommentInfo;
            if (commentInfo == null)
                return string.Empty;

            return commentInfo.LocationSpec;
        }

        static string LineResolver(object obj)
        {
            ReviewCommentInfo commentInfo = obj as ReviewCommentInfo;
            if (commentInfo == null)
                return string.Empty;

            return CommentLineTranslator.Translate(commentInfo.LocationSpec);
        }
    }
}
