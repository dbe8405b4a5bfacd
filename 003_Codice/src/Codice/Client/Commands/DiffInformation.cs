/*
 * Data for a two-sided diff. DiffInfo pairs a left and a right DiffMember with the revision type,
 * tool, comparison method and text encoding. DiffMetricsData counts changed, added and deleted
 * entries, all starting at zero.
 */
namespace Codice.Client.Commands
{
    public class DiffMetricsData
    {
        public int Changed = 0;
        public int Added = 0;
        public int Deleted = 0;
    }

    public class DiffMember
    {
        public CM.Common.ChildItem[] children;
        public CM.Common.EnumRevisionType type;

        /// <summary>
        /// A member with no revision info counts as private.
        /// </summary>
        public bool IsPrivate()
        {
            return revInfo == null;
        }

        public bool IsLocal()
        {
            return bLocal;
        }

        /// <summary>
        /// The message is kept in symbolicName and the member is flagged as an empty revision.
        /// </summary>
        public void SetRevisionAsEmpty(string message)
        {
            symbolicName = message;
            IsEmptyRevision = true;
        }

        public CM.Common.RepositoryInfo repInfo = null;

        public CM.Common.RevisionInfo revInfo = null;
        public CM.Common.WorkspaceInfo  wkInfo = null;

        public string symbolicName = null;
        public string path = null;
        public string fileExt = null;
        public bool bLocal = false;
        public string file = null;
        public int FsProtection = -1;
        public bool IsEmptyRevision = false;
    }

    public class DiffInfo
    {
        public DiffMember Left;
        public DiffMember Right;
        public CM.Common.EnumRevisionType Type;
        public string Tool;
        public string ComparisonMethod;
        public string TextEncoding;

        /// <summary>
        /// Editable only when the right side is local and has revision info; Right must not be
        /// null.
        /// </summary>
        public bool IsEditable()
        {
            return Right.IsLocal() && Right.revInfo != null;
        }
    }
}
