/*
 * Returns '\' if the path contains any backslash and '/' otherwise, so "a/b" and "" both give '/'.
 */
namespace Codice.CM.Common
{
    public static class GetDirectorySeparator
    {
        public static char FromPath(string path)
        {
            return path.IndexOf('\\') == -1 ? '/' : '\\';
        }
    }
}
