/*
 * Creates, if needed, a named subdirectory of the workspace config path and returns its path;
 * assigning FileAttributes.Directory clears any other attribute flags, such as hidden or
 * read-only.
 */
using System.IO;

using Codice.CM.Common;

namespace Codice.CM.WorkspaceServer
{
    public class WorkspaceConfigDir
    {
        public static string InitPlasticWkConfigDir(
            WorkspaceInfo wkInfo, string dirName)
        {
            string wkConfigPath = WorkspaceConfigFile.InitWkConfigPath(wkInfo);

            string wkPlasticDir = Path.Combine(wkConfigPath, dirName);
            DirectoryInfo dInfo = Directory.CreateDirectory(wkPlasticDir);
            dInfo.Attributes = FileAttributes.Directory;
            return wkPlasticDir;
        }
    }
}
