// SyncIssuePanel looks up the ListBoxItem that holds it with VisualTreeFinder.FindParent. It walks
// up the visual tree with Avalonia's own helpers.
using Avalonia;
using Avalonia.VisualTree;

namespace AppUiFramework
{
    public static class VisualTreeFinder
    {
        /// <summary>
        /// The nearest ancestor of type T in the visual tree, or null when the control is not
        /// attached or has none.
        /// </summary>
        public static T FindParent<T>(Visual control) where T : class
        {
            if (control == null)
                return null;

            Visual current = control.GetVisualParent();
            while (current != null)
            {
                if (current is T found)
                    return found;

                current = current.GetVisualParent();
            }

            return null;
        }
    }
}
