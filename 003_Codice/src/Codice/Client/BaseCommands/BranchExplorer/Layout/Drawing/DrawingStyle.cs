/*
 * Three drawing styles: normal, edition and relayout, numbered 0 to 2 by default.
 */
namespace Codice.Client.BaseCommands.BranchExplorer.Layout.Drawing
{
    public enum DrawingStyle
    {
        Normal,
        Edition,
        Relayout
    }
}
