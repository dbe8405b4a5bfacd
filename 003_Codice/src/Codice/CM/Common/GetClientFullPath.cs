/*
 * Joins a workspace root with a '/'-separated item path after trimming one trailing separator from
 * the root. A root of exactly "/" returns the item path as is. A root without '/' is treated as
 * Windows, and its item path switches to backslashes: "C:\wk\" plus "/src/a.c" gives
 * "C:\wk\src\a.c".
 */
namespace Codice.CM.Common
{
    public static class GetClientFullPath
    {
        public static string Get(string workspacePath, string itemCmPath)
        {
            if (workspacePath == "/")
                return itemCmPath;

            if (workspacePath.IndexOf('/') != -1)
            {
                // UNIX
                if (workspacePath[workspacePath.Length - 1] == '/')
                    workspacePath = workspacePath.Substring(0, workspacePath.Length - 1);

                return workspacePath + itemCmPath;
            }

            // WINDOWS
            if (workspacePath[workspacePath.Length - 1] == '\\')
                workspacePath = workspacePath.Substring(0, workspacePath.Length - 1);

            return workspacePath + itemCmPath.Replace('/', '\\');
        }
    }
}
