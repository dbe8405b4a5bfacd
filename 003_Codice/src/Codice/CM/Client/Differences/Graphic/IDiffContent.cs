/*
 * Line-based read access to a text, with each line's terminator available apart from its text or
 * together with it.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public interface IDiffContent
    {
        string Text { get; }
        int NumLines { get; }
        string GetTextRange(int initialLine, int endLine);
        string GetLineText(int line);
        string GetLineTerminator(int line);
        string GetLineTextIncludingLineTerminator(int line);
    }
}
