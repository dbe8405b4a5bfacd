/*
 * Prefix strings for writable and read-only xlinks, where the prefixed forms add a colon, plus two
 * relative-target markers.
 */
namespace Codice.Client.Commands.Xlinks
{
    public class XlinkConstants
    {
        public static string WRITABLE = "wxlink";
        public static string READONLY = "xlink";

        public static string WRITABLE_XLINK = WRITABLE + ":";
        public static string READONLY_XLINK = READONLY + ":";

        public static string RELATIVE_REPO = "relrepo";
        public static string RELATIVE_SERVER = "relserver";
    }
}
