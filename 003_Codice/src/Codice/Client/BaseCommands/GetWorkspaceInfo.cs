/*
 * Finds the workspace that contains a path, either the current directory or a given one.
 * TryFromPath normalizes the path with Platform.GetPath, asks the workspace handler, and turns any
 * failure into a false result. FromPath raises a CmException with the "ISNOT_WK" key instead.
 */
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class GetWorkspaceInfo
    {
        public static bool TryFromCurrentDirectory(out WorkspaceInfo wkInfo)
        {
            return TryFromPath(CurrentDirectory.Get(), out wkInfo);
        }

        public static WorkspaceInfo FromPath(string wkPath)
        {
            WorkspaceInfo wkInfo;
            if (TryFromPath(wkPath, out wkInfo))
                return wkInfo;

            throw new CmException("ISNOT_WK", wkPath);
        }

        internal static bool TryFromPath(string wkPath, out WorkspaceInfo wkInfo)
        {
            wkInfo = null;
            IWorkspaceHandler wkHandler = Codice.Client.Common.CmConnection.Get().GetWorkspaceHandler();
            // Every exception from normalizing or lookup is swallowed, so a bad path and a path
            // outside any workspace both simply return false.
            try
            {
                wkPath = Platform.GetPath(wkPath);
                wkInfo = wkHandler.GetWorkspaceFromPath(wkPath);
            }
            catch
            {
            }

            return wkInfo != null;
        }
    }
}
