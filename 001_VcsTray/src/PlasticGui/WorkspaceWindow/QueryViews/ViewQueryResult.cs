// Written for 001 (VcsTray): rows of a query over several repositories carry the repository they
// came from; the first commit does not have this type.
using Codice.CM.Common;

namespace PlasticGui.WorkspaceWindow.QueryViews
{
    public class ViewQueryResult
    {
        public class ExtendedRepObjectInfo
        {
            public readonly RepositorySpec RepSpec;
            public readonly RepObjectInfo RepObjectInfo;

            public ExtendedRepObjectInfo(RepositorySpec repSpec, RepObjectInfo repObjectInfo)
            {
                RepSpec = repSpec;
                RepObjectInfo = repObjectInfo;
            }
        }
    }
}
