/*
 * Parses view lines into P4MapEntry items and writes them back. On each trimmed line, an optional
 * '-' or '+' prefix sets the type; the prefix may also sit just inside a leading quote. The rest
 * of the line splits on unquoted spaces into left and right paths. ToString restores the prefixes
 * and quotes, keeping insertion order.
 */
using System.Collections.Generic;
using System.Text;

namespace Codice.Foreign.P4.Tasks.CommandLine
{
    /// <summary>
    /// The View lines of a client spec: "-" starts an exclude, "+" an overlay; a path with spaces
    /// is quoted.
    /// </summary>
    public class P4ViewMap
    {
        public P4ViewMap()
        {
        }

        public P4ViewMap(string[] lines)
        {
            foreach (string line in lines)
            {
                P4MapEntry entry = ParseEntry(line);

                // Blank lines parse to null and are dropped.
                if (entry != null)
                    mEntries.Add(entry);
            }
        }

        public void Add(P4MapEntry entry)
        {
            mEntries.Add(entry);
        }

        public override string ToString()
        {
            StringBuilder result = new StringBuilder();

            foreach (P4MapEntry entry in mEntries)
            {
                // The separator goes before every entry but the first, so there is no trailing
                // line break.
                if (result.Length > 0)
                    result.Append("\r\n");

                if (entry.Type == P4MapType.Exclude)
                    result.Append('-');
                else if (entry.Type == P4MapType.Overlay)
                    result.Append('+');

                result.Append(Quote(entry.Left));
                result.Append(' ');
                result.Append(Quote(entry.Right));
            }

            return result.ToString();
        }

        static P4MapEntry ParseEntry(string line)
        {
            string text = line.Trim();

            if (text.Length == 0)
                return null;

            P4MapType type = P4MapType.Include;

            int pos = 0;
            bool bQuoted = text[0] == '"';
            if (bQuoted)
                pos++;

            // Example: in '"-//depot/a b/..." //ws/x' the '-' is at position 1, after the quote.
            // It is removed there, and the quotes are left for SplitPaths.
            if (text[pos] == '-')
                type = P4MapType.Exclude;
            else if (text[pos] == '+')
                type = P4MapType.Overlay;

            if (type != P4MapType.Include)
                text = text.Remove(pos, 1);

            List<string> paths = SplitPaths(text);

            // A line with one path gives a null Right, and any paths past the second are ignored.
            return new P4MapEntry(
                type, paths[0], paths.Count > 1 ? paths[1] : null);
        }

        static List<string> SplitPaths(string text)
        {
            List<string> result = new List<string>();
            StringBuilder current = new StringBuilder();
            bool bInQuotes = false;

            // Quote characters toggle quoting and are dropped. Runs of unquoted spaces add no
            // empty paths, and only the space character splits, not tabs.
            foreach (char c in text)
            {
                if (c == '"')
                {
                    bInQuotes = !bInQuotes;
                    continue;
                }

                if (c == ' ' && !bInQuotes)
                {
                    if (current.Length > 0)
                        result.Add(current.ToString());
                    current.Clear();
                    continue;
                }

                current.Append(c);
            }

            if (current.Length > 0)
                result.Add(current.ToString());

            return result;
        }

        static string Quote(string path)
        {
            // Only paths containing a space get quotes, the same rule SplitPaths reads back; null
            // is returned as is.
            if (path == null || !path.Contains(" "))
                return path;

            return "\"" + path + "\"";
        }

        List<P4MapEntry> mEntries = new List<P4MapEntry>();
    }
}
