/*
 * Converts between Perforce branch paths and branch names. Turning a path into a name strips the
 * branches folder and replaces #, @, ?, ' and : with bracketed words; the reverse methods restore
 * those characters.
 */
namespace Codice.Client.BaseCommands.Sync
{
    internal static class TranslateP4BranchPath
    {
        internal static string ToPlasticBranchName(
            string p4BranchPath,
            string p4BranchesFolder)
        {
            // Drops the folder and the separator after it: with folder "//depot/br", the path
            // "//depot/br/dev#1" gives "dev#1", which then becomes "dev[hash]1".
            string result = p4BranchPath.Substring(p4BranchesFolder.Length + 1);

            result = result.Replace("#", "[hash]");

            result = result.Replace("@", "[at]");

            result = result.Replace("?", "[question]");

            result = result.Replace("'", "[quote]");

            result = result.Replace(":", "[colon]");

            return result;
        }

        internal static string FromP4BranchName(
            string p4BranchName,
            string p4BranchesFolder)
        {
            return string.Concat(p4BranchesFolder, "/", p4BranchName);
        }

        internal static string GetP4BranchName(string branchName, string mainBranchName)
        {
            // A name under the main branch loses that prefix, and any other name loses only its
            // first character. With main "/main", "/main/dev/a[colon]b" becomes "dev/a[colon]b"
            // and ends as "dev-a:b" once the tokens are restored and slashes become dashes.
            string p4BranchName = branchName.StartsWith(mainBranchName + "/") ?
                branchName.Substring(mainBranchName.Length + 1) : branchName.Substring(1);

            p4BranchName = p4BranchName.Replace("[hash]", "#");

            p4BranchName = p4BranchName.Replace("[at]", "@");

            p4BranchName = p4BranchName.Replace("[question]", "?");

            p4BranchName = p4BranchName.Replace("[quote]", "'");

            p4BranchName = p4BranchName.Replace("[colon]", ":");

            p4BranchName = p4BranchName.Replace('/', '-');

            return p4BranchName;
        }

        internal static string GetNameFromBranchPath(string p4BranchPath)
        {
            // With no slash, LastIndexOf gives -1, so the whole path is returned.
            return p4BranchPath.Substring(p4BranchPath.LastIndexOf("/") + 1);
        }

        internal static class Stream
        {
            internal static string GetP4StreamName(string branchName, string mainBranchName)
            {
                // Stream names are the branch name with spaces also turned into underscores.
                return GetP4BranchName(branchName, mainBranchName).Replace(" ", "_");
            }
        }
    }
}
