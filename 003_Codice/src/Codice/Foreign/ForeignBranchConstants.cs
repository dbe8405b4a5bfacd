/*
 * Holds the "master" and "main" branch names. It also rewrites a branch name so that ~, ^, spaces,
 * backslashes, "..", a leading dot and a trailing ".lock" each become a hyphen.
 */
namespace Codice.Foreign
{
    public class ForeignBranchConstants
    {
        public const string GitMasterBranchName = "master";

        public const string GitMainBranchName = "main";

        public static string EscapeCharacters(string branchName)
        {
            branchName = branchName.
                Replace('~', '-').
                Replace('^', '-').
                Replace(' ', '-').
                Replace('\\', '-').
                Replace("..", "-");

            if (branchName.StartsWith("."))
                branchName = '-' + branchName.Substring(1);

            // Example: "x.lock" becomes "x-".
            if (branchName.EndsWith(".lock"))
                branchName = branchName.Remove(branchName.Length - 5) + '-';

            return branchName;
        }
    }
}
