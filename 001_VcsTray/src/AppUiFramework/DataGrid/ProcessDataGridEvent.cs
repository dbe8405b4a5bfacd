using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace AppUiFramework.DataGrid
{
    public static class ProcessDataGridEvent
    {
        /// <summary>
        /// Runs the action only when the double tap fell on a row of the tree, and not on its
        /// headers or on the empty space below the rows.
        /// </summary>
        public static void DoubleTapped(TreeDataGrid tree, Action action, RoutedEventArgs args)
        {
            Visual source = args.Source as Visual;

            if (source == null || source.FindAncestorOfType<TreeDataGridRow>(true) == null)
                return;

            action();
        }
    }
}
