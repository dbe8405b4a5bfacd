/*
 * Hides the expander toggles of a TreeDataGrid by means of a style class. On the first call, one
 * style is added to the styles of Application.Current, and a static flag records that it was
 * added. After that, every call only sets or clears the class on the given tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Styling;

namespace AppUiFramework.DataGrid.Tree
{
    public static class TreeDataGridProperties
    {
        /// <summary>
        /// Hidden expanders leave the rows without the toggle that opens their children.
        /// </summary>
        public static void SetAreExpandersVisible(TreeDataGrid tree, bool areVisible)
        {
            if (!mIsHiddenExpandersStyleAdded)
            {
                Application.Current.Styles.Add(BuildHiddenExpandersStyle());
                mIsHiddenExpandersStyleAdded = true;
            }

            // Set adds the class when the value is true and removes it otherwise, so the expanders
            // can be shown again.
            tree.Classes.Set(HIDDEN_EXPANDERS_CLASS, !areVisible);
        }

        static Style BuildHiddenExpandersStyle()
        {
            Style result = new Style(x => x
                .OfType<TreeDataGrid>().Class(HIDDEN_EXPANDERS_CLASS)
                .Descendant().OfType<TreeDataGridExpanderCell>()
                .Template().OfType<ToggleButton>());
            result.Setters.Add(new Setter(Visual.IsVisibleProperty, false));
            return result;
        }

        static bool mIsHiddenExpandersStyleAdded;

        const string HIDDEN_EXPANDERS_CLASS = "hiddenExpanders";
    }
}
