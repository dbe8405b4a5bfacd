/*
 * A tree's filter box that keeps itself hooked up for its whole life. The constructor registers
 * FilterText_Changed with an EventExceptionsCatcher, and Dispose removes it again, so Dispose
 * should be called when the box is discarded. GetFilter wraps whatever text is current, and
 * ClearFilter empties it.
 */
using System;

using Avalonia.Controls;

using AppUiFramework.DataGrid.Tree;
using AppUiFramework.Exceptions;

using PlasticGui;
using PlasticGui.WorkspaceWindow.QueryViews;

namespace PlasticAvalonia.Ui
{
    /// <summary>
    /// The box where the user types the filter of a tree: each change filters the tree again with
    /// the filter that getFilter gives.
    /// </summary>
    internal class FilterEntry : TextBox, IDisposable
    {
        /// <summary>
        /// Returning TextBox makes this subclass use the TextBox control theme. Without it,
        /// Avalonia would look for a theme keyed on FilterEntry itself.
        /// </summary>
        protected override Type StyleKeyOverride { get { return typeof(TextBox); } }

        internal FilterEntry(IFilterableTree tree, IGetFilter getFilter)
        {
            mTree = tree;
            mGetFilter = getFilter;

            Width = FILTER_WIDTH;
            Watermark = PlasticLocalization.GetString(PlasticLocalization.Name.FilterWatermark);

            mEventExceptionsCatcher.SetObservableTextProperty(this, FilterText_Changed);
        }

        public void Dispose()
        {
            mEventExceptionsCatcher.UnsetObservableTextProperty(this, FilterText_Changed);
        }

        internal Filter GetFilter()
        {
            return new Filter(Text);
        }

        internal void ClearFilter()
        {
            Text = string.Empty;
        }

        void FilterText_Changed(string text)
        {
            // The changed text is not used here. The tree gets whatever mGetFilter.Get returns at
            // this moment.
            mTree.Filter(mGetFilter.Get());
        }

        readonly IFilterableTree mTree;
        readonly IGetFilter mGetFilter;

        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();

        const int FILTER_WIDTH = 200;
    }
}
