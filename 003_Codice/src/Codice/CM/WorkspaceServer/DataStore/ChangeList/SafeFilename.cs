using System.Text;

namespace Codice.CM.WorkspaceServer.DataStore.ChangeList
{
    /// <summary>
    /// Turns a name into a file name valid on every platform: each character that some file
    /// system refuses, and the escape character '%' itself, becomes '%' and its two hex digits,
    /// so two different names never give the same file name.
    /// </summary>
    internal static class SafeFilename
    {
        internal static string GetSafeFileName(string name)
        {
            StringBuilder result = new StringBuilder(name.Length);

            foreach (char c in name)
            {
                if (c < 32 || UNSAFE_CHARS.IndexOf(c) >= 0)
                {
                    result.Append('%').Append(((int)c).ToString("X2"));
                    continue;
                }

                result.Append(c);
            }

            return result.ToString();
        }

        const string UNSAFE_CHARS = "<>:\"/\\|?*%";
    }
}
