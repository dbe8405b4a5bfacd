/*
 * Turns code review comment objects into text columns for output. Resolve lets the base formatter
 * run first, then walks the requested field names and, for each name it knows, hands that column
 * index and a static resolver to ResolveAllFieldInstances; names outside the switch keep whatever
 * the base produced. Each resolver takes one result object, returns an empty string when it is not
 * a CodeReviewCommentInfo, and otherwise renders one of its properties as a string.
 */
using System;
using System.Collections;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class ChangeReviewCommentFormatter : RepObjectFormatter
    {
        public ChangeReviewCommentFormatter(
            RepositoryInfo repInfo,
            IList result,
            string[] fields,
            string dateFormat
            ) : base(repInfo, result, fields, dateFormat)
        {
        }

        /// <summary>
        /// The call to base.Resolve comes before the loop so the base output is in place before the
        /// cases below replace chosen columns, and the same mSolvedFields table is returned.
        /// </summary>
        public override String[][] Resolve()
        {
            base.Resolve();

            // Index i is the column position, so a field requested twice, such as "line" at
            // positions 1 and 3, is resolved for both columns.
            for (int i = 0; i < mFields.Length; i++)
            {
                switch (mFields[i])
                {
                    case "reviewid":
                        ResolveAllFieldInstances(
                            i,
                            new FieldResolver(ReviewIdResolver)
                        );
                        break;

                    case "revisionid":
                        ResolveAllFieldInstances(
                            i, new FieldResolver(RevisionIdResolver)
                        );
                        break;

                    case "location":
                        ResolveAllFieldInstances(
                            i, new FieldResolver(LocationResolver)
                        );
                        break;

                    case "line":
                        ResolveAllFieldInstances(
                            i, new FieldResolver(LineResolver)
                        );
                        break;

                    case "parent":
                        ResolveAllFieldInstances(
                            i, new FieldResolver(ParentResolver)
                        );
                        break;

                    case "type":
                        ResolveAllFieldInstances(
                            i, new FieldResolver(TypeResolver)
                        );
                        break;

                    case "changeset":
                        ResolveAllFieldInstances(
                            i, new FieldResolver(ChangesetResolver)
                        );
                        break;

                    case "appliedinchangeset":
                        ResolveAllFieldInstances(
                            i, new FieldResolver(AppliedInChangesetResolver)
                        );
                        break;
                }
            }

            return mSolvedFields;
        }

        /// <summary>
        /// Every resolver uses 'as', so a null or an object of another type yields an empty cell
        /// instead of an exception.
        /// </summary>
        static string ReviewIdResolver(object obj)
        {
            CodeReviewCommentInfo ccomment = obj as CodeReviewCommentInfo;
            if (ccomment == null)
                return String.Empty;

            return ccomment.ReviewId.ToString();
        }

        static string RevisionIdResolver(object obj)
        {
            CodeReviewCommentInfo ccomment = obj as CodeReviewCommentInfo;
            if (ccomment == null)
                return String.Empty;

            return ccomment.RevisionId.ToString();
        }

        static string LocationResolver(object obj)
        {
            CodeReviewCommentInfo ccomment = obj as CodeReviewCommentInfo;
            if (ccomment == null)
                return String.Empty;

            return ccomment.LocationSpec;
        }

        /// <summary>
        /// Unlike location, which prints LocationSpec as stored, this passes LocationSpec through
        /// CommentLineTranslator to get the line text.
        /// </summary>
        static string LineResolver(object obj)
        {
            CodeReviewCommentInfo ccomment = obj as CodeReviewCommentInfo;
            if (ccomment == null)
                return String.Empty;

            return CommentLineTranslator.Translate(ccomment.LocationSpec);
        }

        /// <summary>
        /// ParentCommentId is printed as its numeric text in every case; no value gets special
        /// handling here.
        /// </summary>
        static string ParentResolver(object obj)
        {
            CodeReviewCommentInfo ccomment = obj as CodeReviewCommentInfo;
            if (ccomment == null)
                return String.Empty;

            return ccomment.ParentCommentId.ToString();
        }

        /// <summary>
        /// Prints the name of the Type value in lower case; ToLower uses the current culture.
        /// </summary>
        static string TypeResolver(object obj)
        {
            CodeReviewCommentInfo ccomment = obj as CodeReviewCommentInfo;
            if (ccomment == null)
                return String.Empty;

            return ccomment.Type.ToString().ToLower();
        }

        static string ChangesetResolver(object obj)
        {
            CodeReviewCommentInfo ccomment = obj as CodeReviewCommentInfo;
            if (ccomment == null)
                return String.Empty;

            return ccomment.ChangesetId.ToString();
        }

        /// <summary>
        /// Reports AppliedInChangesetId as numeric text, kept apart from the changeset field, which
        /// prints ChangesetId.
        /// </summary>
        static string AppliedInChangesetResolver(object obj)
        {
            CodeReviewCommentInfo ccomment = obj as CodeReviewCommentInfo;
            if (ccomment == null)
                return String.Empty;

            return ccomment.AppliedInChangesetId.ToString();
        }

    }
}
