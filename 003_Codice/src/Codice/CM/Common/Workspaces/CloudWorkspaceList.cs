/*
 * A list of cloud workspaces with a total count.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Workspaces
{
    public class CloudWorkspaceList
    {
        public List<CloudWorkspaceInfo> Workspaces;
        public int Total;

        /// <summary>
        /// Returns a total of zero and an empty, non-null list, so callers can iterate without a
        /// null check.
        /// </summary>
        public static CloudWorkspaceList BuildEmpty()
        {
            CloudWorkspaceList result = new CloudWorkspaceList();
            result.Total = 0;
            result.Workspaces = new System.Collections.Generic.List<Codice.CM.Common.Workspaces.CloudWorkspaceInfo>(0);
            return result;
        }
    }
}
