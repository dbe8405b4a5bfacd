/*
 * Holds one search hit as a line number plus the start and end columns of the match.
 */
namespace Codice.CM.Client.Differences
{
    public class SearchMatch
    {
        public int Line;
        public int StartColumn;
        public int EndColumn;

        public SearchMatch(int line, int startColumn, int endColumn)
        {
            Line = line;
            StartColumn = startColumn;
            EndColumn = endColumn;
        }
    }
}
