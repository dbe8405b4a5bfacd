/*
 * Callback signature taking a display option and its new value, boxed as object.
 */
namespace Codice.Client.BaseCommands.BranchExplorer.Layout
{
    public delegate void DisplayOptionDelegate(DisplayOption property, object newValue);
}
