namespace Codice.Client.BaseCommands.CheckIn
{
    /// <summary>
    /// One line of a machine-readable list of checked-in paths: the status code, the quoted
    /// path, and the kind of item (FILE, DIR or XLINK).
    /// </summary>
    internal static class PathWithStatusUtils
    {
        internal static string PathWithStatus(
            string status, string path, bool bIsDirectory, bool bIsXlink)
        {
            return string.Format("{0} \"{1}\" {2}",
                status, path, GetItemKind(bIsDirectory, bIsXlink));
        }

        static string GetItemKind(bool bIsDirectory, bool bIsXlink)
        {
            if (bIsXlink)
                return "XLINK";

            return bIsDirectory ? "DIR" : "FILE";
        }
    }
}
