/*
 * Finds the workspace that contains a path. TryFromPath normalizes the path with Platform.GetPath,
 * asks the connection's workspace handler for the workspace, and turns any exception into false.
 * FromPath throws CmException when the lookup fails, and TryFromCurrentDirectory runs the same
 * lookup on the current directory.
 */
using Codice.CM.Common;

using Codice.Client.Common;

namespace Codice.Client.Cm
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

            // The handler is fetched outside the try block, so a failure while getting it is not
            // swallowed.
            Codice.Client.Commands.IWorkspaceHandler wkHandler = CmConnection.Get().GetWorkspaceHandler();

            try
            {
                wkPath = Platform.GetPath(wkPath);

                wkInfo = wkHandler.GetWorkspaceFromPath(wkPath);
            }
            catch
            {
                // no wk returns a exception, silently skipping it
            }

            // A handler that returns null also results in false.
            return wkInfo != null;
        }
    }
}
