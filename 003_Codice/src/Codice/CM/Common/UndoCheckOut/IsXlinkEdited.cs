/*
 * Reports an xlink as edited only when the node has one, the workspace has one at cmPath, and
 * XlinkChangedChecker finds them different.
 */
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.UndoCheckOut
{
    public static class IsXlinkEdited
    {
        public static bool Check(string cmPath, Xlink chgXlink, IGetWorkspaceXlink getWorkspaceXlink)
        {
            if (chgXlink == null)
                return false;

            Xlink wkXlink = getWorkspaceXlink.ForCmPath(cmPath);

            if (wkXlink == null)
                return false;

            return XlinkChangedChecker.IsChanged(chgXlink, wkXlink);
        }
    }
}
