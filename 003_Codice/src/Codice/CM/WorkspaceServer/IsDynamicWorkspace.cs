/*
 * A workspace counts as dynamic when a plastic.dynamic file exists at the path WorkspaceConfigFile
 * gives for that workspace.
 */
using System.IO;

using Codice.CM.Common;

namespace Codice.CM.WorkspaceServer
{
    public static class IsDynamicWorkspace
    {
        public static bool Check(WorkspaceInfo wkInfo)
        {
            string dynamicControlFile = WorkspaceConfigFile.GetWkConfigFile(
                wkInfo, DYNAMIC_CONTROL_FILE);
            return File.Exists(dynamicControlFile);
        }

        const string DYNAMIC_CONTROL_FILE = "plastic.dynamic";
    }
}
