/*
 * Per-line annotate data: AnnotatedLine holds the author, branch and revision spec text for one
 * line, plus an AnnotateInfo with the line's content and revision.
 */
namespace Codice.Client.Commands
{
    public class AnnotateInfo
    {
        public string Content;
        public CM.Common.RevisionInfo Rev;
        public bool IsMergeDstRev =  false;
    }

    public class AnnotatedLine
    {
        public string Author;
        public string Branch;
        public string Revision;
        public AnnotateInfo AnnotateInfo;

        /// <summary>
        /// Branch becomes an empty string.
        /// </summary>
        public AnnotatedLine(string author, string revSpec, AnnotateInfo info)
            : this(author, string.Empty, revSpec, info)
        {
        }

        public AnnotatedLine(string author, string branch, string revSpec, AnnotateInfo info)
        {
            Author = author;
            Branch = branch;
            Revision = revSpec;
            AnnotateInfo = info;
        }

        /// <summary>
        /// A line counts as a local change when it has no annotate info or no revision, or when its
        /// revision is checked out or has changeset -1.
        /// </summary>
        public bool IsLocalChange()
        {
            return
                AnnotateInfo == null ||
                AnnotateInfo.Rev == null ||
                AnnotateInfo.Rev.CheckedOut ||
                AnnotateInfo.Rev.Changeset == -1;
        }
    }
}
