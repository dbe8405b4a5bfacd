/*
 * Recognizes and parses "mark :N" lines: IsMark tests the prefix, and Read turns "mark :12" into
 * 12.
 */
namespace Codice.Client.BaseCommands.FastImport
{
    /// <summary>
    /// Reads a "mark :N" line.
    /// </summary>
    class MarkReader
    {
        internal bool IsMark(string line)
        {
            return line.StartsWith(MARK_PREFIX);
        }

        internal int Read(string line)
        {
            return int.Parse(line.Substring(MARK_PREFIX.Length).Trim());
        }

        const string MARK_PREFIX = "mark :";
    }
}
