namespace Codice.Client.Commands.Matcher
{
    public class PathConverter
    {
        /// <summary>
        /// This function translate a repository path into a client system path.
        /// The translation replaces '/' with '\' under windows, and replaces '\'
        /// with '/' under Unix.
        /// </summary>
        public static string GetTranslatedOSPath(char pathSeparator, string path)
        {
            // Only a backslash separator is treated as Windows, and any other character converts
            // to forward slashes. For example, "/src/a.c" with '\\' gives "\src\a.c".
            if (pathSeparator == '\\')
                return path.Replace('/', '\\');

            return path.Replace('\\', '/');
        }
    }
}
