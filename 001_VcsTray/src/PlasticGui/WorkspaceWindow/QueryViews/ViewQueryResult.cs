// Rows of a query over several repositories carry the repository they came from.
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
