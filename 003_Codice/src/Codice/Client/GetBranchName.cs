namespace Codice.Client
{
    /// <summary>
    /// The short name of a branch: the last part of its full name ("/main/task001" gives
    /// "task001").
    /// </summary>
    public static class GetBranchName
    {
        public static string FromFullBranchName(string fullBranchName)
        {
            if (string.IsNullOrEmpty(fullBranchName))
                return fullBranchName;

            int index = fullBranchName.LastIndexOf(SEPARATOR);

            if (index < 0)
                return fullBranchName;

            return fullBranchName.Substring(index + 1);
        }

        const char SEPARATOR = '/';
    }
}
