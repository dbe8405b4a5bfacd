/*
 * Tells whether a path has the \\server\share shape. The path needs more than five characters,
 * exactly two leading backslashes, then a server name ended by a backslash that is followed by a
 * character other than a backslash.
 */
namespace Codice.Client.BaseCommands
{
    public static class PlasticNetworkShare
    {
        public static bool IsNetworkSharePath(string path)
        {
            if (path.Length <= 5)
                return false;

            if (path[0] != '\\' || path[1] != '\\' || path[2] == '\\')
                return false;

            // Searching from index 3 guarantees a server name of at least one character. For
            // \\srv\share the slash is at index 5 and 's' follows, giving true; \\srv\ fails
            // because its slash is the last character.
            int nextSlashPos = path.IndexOf('\\', PLASTIC_SHARE_PATH_HEADER);

            if (nextSlashPos == INVALID_SLASH_POSITION)
                return false;

            if (nextSlashPos >= path.Length -1)
                return false;

            if (path[nextSlashPos + 1] == '\\')
                return false;

            return true;
        }

        const int PLASTIC_SHARE_PATH_HEADER = 3;
        const int INVALID_SLASH_POSITION = -1;
    }
}
