/*
 * Two layout orientations; Horizontal is 0 and so the default value.
 */
namespace Codice.Client.BaseCommands.BranchExplorer.Layout
{
    public enum LayoutMode
    {
        Horizontal,
        Vertical
    }
}
