/*
 * Chooses how a change path is printed. The full path is used if that is forced; otherwise the
 * path is made relative to the workspace root if that is forced; otherwise it is made relative to
 * the current location. When both flags are set, the full-path flag wins.
 */
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.WkStatus.Printers
{
    static class PendingChangesPathToPrint
    {
        internal static string Get(
            string path,
            string wkPath,
            WorkspaceStatusPrinterParams printerParams)
        {
            if (printerParams.HasToForcePrintFullPaths)
                return path;

            if (printerParams.HasToForcePrintWkRootRelativePaths)
                return WorkspacePath.GetWorkspaceRelativePath(wkPath, path);

            return WorkspacePath.GetWorkspaceRelativePathFromCurrentLocation(path);
        }
    }
}
