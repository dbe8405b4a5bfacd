/*
 * Returns the path's text from the last dot onward, dot included, such as ".gz" for "a.tar.gz", or
 * an empty string when there is no dot.
 */
namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    static class ExtensionProvider
    {
        internal static string GetExtension(string path)
        {
            int extensionStart = path.LastIndexOf(".");
            if (extensionStart == -1) return string.Empty;

            return path.Substring(extensionStart);
        }
    }
}
