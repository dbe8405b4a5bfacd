/*
 * Two toggles choose between list and tree mode. A click on the inactive mode records it in
 * mViewMode and asks ISwitchViewMode to switch. OnViewModeChanged then syncs both toggles and the
 * tree's expanders to the recorded mode, so the owner calls it after switching. Click handlers go
 * through an EventExceptionsCatcher and are removed in Dispose. The mode starts as List.
 */
using System;

using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;

using AppUiFramework.DataGrid.Tree;
using AppUiFramework.Exceptions;

using PlasticGui;
using PlasticGui.WorkspaceWindow.QueryViews.Branches;

namespace PlasticAvalonia.WorkspaceWindow.Views.QueryViews.Branches
{
    /// <summary>
    /// The two toggles that show the branches as a list or as a tree.
    /// </summary>
    internal class BranchesViewModePanel : StackPanel, IDisposable
    {
        internal interface ISwitchViewMode
        {
            void To(FillBranchesView.ViewMode mode);
        }

        internal FillBranchesView.ViewMode ViewMode { get { return mViewMode; } }

        internal BranchesViewModePanel(ISwitchViewMode switchViewMode)
        {
            mSwitchViewMode = switchViewMode;

            Orientation = Orientation.Horizontal;

            mListButton = new ToggleButton();
            mListButton.Content = PlasticLocalization.GetString(
                PlasticLocalization.Name.BranchesListViewMode);
            mEventExceptionsCatcher.SetClickEvent(mListButton, ViewModeButton_Click);

            mTreeButton = new ToggleButton();
            mTreeButton.Content = PlasticLocalization.GetString(
                PlasticLocalization.Name.BranchesTreeViewMode);
            mEventExceptionsCatcher.SetClickEvent(mTreeButton, ViewModeButton_Click);

            Children.Add(mListButton);
            Children.Add(mTreeButton);
        }

        public void Dispose()
        {
            mEventExceptionsCatcher.UnsetClickEvent(mListButton, ViewModeButton_Click);
            mEventExceptionsCatcher.UnsetClickEvent(mTreeButton, ViewModeButton_Click);
        }

        /// <summary>
        /// Checks the toggle of the current mode; the tree shows its expanders only as a tree.
        /// </summary>
        internal void OnViewModeChanged(TreeDataGrid tree)
        {
            // Both toggles are set from the one field, so exactly one ends up checked. This
            // overrides the state a click gave the toggle on its own.
            mListButton.IsChecked = mViewMode == FillBranchesView.ViewMode.List;
            mTreeButton.IsChecked = mViewMode == FillBranchesView.ViewMode.Tree;

            TreeDataGridProperties.SetAreExpandersVisible(
                tree, mViewMode == FillBranchesView.ViewMode.Tree);
        }

        void ViewModeButton_Click(object sender, RoutedEventArgs e)
        {
            // Any sender other than the tree toggle counts as the list toggle.
            FillBranchesView.ViewMode mode = sender == mTreeButton ?
                FillBranchesView.ViewMode.Tree :
                FillBranchesView.ViewMode.List;

            // A click on the active toggle would uncheck it. Setting it back keeps it checked, and
            // nothing is switched.
            if (mode == mViewMode)
            {
                ((ToggleButton)sender).IsChecked = true;
                return;
            }

            mViewMode = mode;
            // The field is updated before To is called, so ViewMode already returns the new mode
            // while the switch runs and in OnViewModeChanged.
            mSwitchViewMode.To(mode);
        }

        FillBranchesView.ViewMode mViewMode = FillBranchesView.ViewMode.List;

        readonly ToggleButton mListButton;
        readonly ToggleButton mTreeButton;
        readonly ISwitchViewMode mSwitchViewMode;

        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();
    }
}
