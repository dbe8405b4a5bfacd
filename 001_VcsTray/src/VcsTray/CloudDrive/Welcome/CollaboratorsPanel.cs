/*
 * A bordered panel where the user builds a list of collaborators for a project. It has a header
 * with a label and an add button, and below it a fixed-height scroll viewer. The viewer shows
 * either a placeholder text or a vertical stack of per-collaborator rows. Refresh stores the
 * organization and resolves the project GUID, and the add handler later passes both to the
 * user/group selection dialog. Adding skips duplicates, appends a row and scrolls to it. Each
 * row's delete button calls back into this panel, which removes and disposes the row and shows the
 * placeholder again once no rows remain.
 */
using System;
using System.Collections.Generic;

using AppUiFramework;
using AppUiFramework.Controls;
using AppUiFramework.Exceptions;
using AppUiFramework.Theme;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;

using PlasticAvalonia.WorkspaceWindow.Security;

using PlasticGui;
using PlasticGui.WorkspaceWindow.Security;

using Codice.Client.BaseCommands;
using Codice.CM.Common;

using ControlBuilder = AppUiFramework.ControlBuilder;

namespace VcsTray.CloudDrive.Welcome
{
    /// <summary>
    /// Each handler is registered through mEventExceptionsCatcher, so Dispose must unset the same
    /// handler instances it set.
    /// </summary>
    internal class CollaboratorsPanel : Border
    {
        internal CollaboratorsPanel(Window parentWindow)
        {
            mParentWindow = parentWindow;

            BuildComponents();
        }

        /// <summary>
        /// Clears the rows but keeps the same list panel instance, so later additions reuse it.
        /// </summary>
        internal void Refresh(string organization, string project)
        {
            mOrganization = organization;
            mProjectGuid = GetProjectGuid.ForProject(project, organization);

            mCollaboratorsListPanel.Children.Clear();
        }

        /// <summary>
        /// The vertical scroll bar handler is only attached once the scroll viewer's template has
        /// found that part, so it is unset only when mVerticalScrollBar was captured.
        /// </summary>
        internal void Dispose()
        {
            mEventExceptionsCatcher.UnsetTemplateAppliedEvent(mScrollViewer, ScrollViewer_TemplateApplied);

            if (mVerticalScrollBar != null)
                mEventExceptionsCatcher.UnsetTemplateAppliedEvent(mVerticalScrollBar, VerticalScrollBar_TemplateApplied);

            mEventExceptionsCatcher.UnsetClickEvent(mAddCollaboratorButton, AddCollaboratorButton_Click);

            // Each row owns its own catcher for the delete click, so rows are disposed
            // individually.
            foreach (CollaboratorPanel panel in mCollaboratorsListPanel.Children)
                panel.Dispose();
        }

        /// <summary>
        /// Returns one SEID per row in display order, or an empty list when there are no rows; the
        /// capacity is preset to the row count.
        /// </summary>
        internal List<SEID> GetCollaborators()
        {
            var result = new List<SEID>(mCollaboratorsListPanel.Children.Count);
            foreach (CollaboratorPanel panel in mCollaboratorsListPanel.Children)
                result.Add(panel.GetCollaborator());

            return result;
        }

        /// <summary>
        /// Template parts exist only after the template is applied, so the scroll bar is looked up
        /// here by its part name and then hooked so its thumb can be reached in turn.
        /// </summary>
        void ScrollViewer_TemplateApplied(object sender, TemplateAppliedEventArgs e)
        {
            mVerticalScrollBar = e.NameScope.Find<ScrollBar>("PART_VerticalScrollBar");

            if (mVerticalScrollBar == null)
                return;

            mEventExceptionsCatcher.SetTemplateAppliedEvent(
                mVerticalScrollBar, VerticalScrollBar_TemplateApplied);
        }

        void VerticalScrollBar_TemplateApplied(
            object sender, TemplateAppliedEventArgs e)
        {
            var thumb = e.NameScope.Find<Thumb>("PART_Thumb");

            if (thumb == null)
                return;

            // Keeps the thumb at least 18 tall so it stays grabbable as rows accumulate inside the
            // 56-high viewer.
            thumb.MinHeight = 18;
        }

        void AddCollaboratorButton_Click(object sender, RoutedEventArgs e)
        {
            UserGroupData result = SelectUserGroupDialog.SelectUser(
                mOrganization, mProjectGuid, mParentWindow);

            // A false Result means the dialog closed without a selection, and nothing is added.
            if (!result.Result)
                return;

            // A user who is already listed is ignored silently instead of getting a second row.
            if (ContainsCollaborator(mCollaboratorsListPanel, result.User))
                return;

            // mOrganization is passed as the server from which the user's display name is
            // resolved.
            AddCollaborator(
                mOrganization,
                result.User,
                OnDeleteButtonClicked,
                mCollaboratorsListPanel,
                mScrollViewer);
        }

        void OnDeleteButtonClicked(CollaboratorPanel collaboratorPanel)
        {
            RemoveCollaborator(
                collaboratorPanel,
                mCollaboratorsListPanel,
                mEmptyCollaboratorsText,
                mScrollViewer);
        }

        /// <summary>
        /// The first addition replaces the placeholder with the list panel. ScrollToEnd then brings
        /// the new row into view, since rows are appended at the bottom.
        /// </summary>
        static void AddCollaborator(
            string cloudServer,
            SEID collaborator,
            Action<CollaboratorPanel> onDeleteButtonClicked,
            Panel collaboratorsListPanel,
            ScrollViewer scrollViewer)
        {
            var collaboratorPanel = new CollaboratorPanel(
                collaborator,
                Plastic.API.GetUserName(cloudServer, collaborator),
                onDeleteButtonClicked);

            collaboratorsListPanel.Children.Add(collaboratorPanel);

            ReplaceContent(scrollViewer, collaboratorsListPanel);

            scrollViewer.ScrollToEnd();
        }

        /// <summary>
        /// The row is detached before Dispose unhooks its delete click. While at least one row
        /// remains the list stays visible; removing the last one puts the placeholder back.
        /// </summary>
        static void RemoveCollaborator(
            CollaboratorPanel collaboratorPanel,
            Panel collaboratorsListPanel,
            TextBlock emptyCollaboratorsText,
            ScrollViewer scrollViewer)
        {
            collaboratorsListPanel.Children.Remove(collaboratorPanel);

            collaboratorPanel.Dispose();

            if (collaboratorsListPanel.Children.Count > 0)
                return;

            ReplaceContent(scrollViewer, emptyCollaboratorsText);
        }

        /// <summary>
        /// Skips the assignment when the content is already in place, so repeated adds or removes
        /// do not reset the viewer's content each time.
        /// </summary>
        static void ReplaceContent(ScrollViewer scrollViewer, Control content)
        {
            if (scrollViewer.Content == content)
                return;

            scrollViewer.Content = content;
        }

        /// <summary>
        /// A null panel counts as not containing the collaborator; otherwise rows are compared by
        /// SEID equality, not by display name.
        /// </summary>
        static bool ContainsCollaborator(Panel collaboratorsListPanel, SEID collaborator)
        {
            if (collaboratorsListPanel == null)
                return false;

            foreach (CollaboratorPanel collaboratorPanel in collaboratorsListPanel.Children)
            {
                if (collaboratorPanel.GetCollaborator().Equals(collaborator))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The viewer starts with the placeholder as content; the list panel is only placed into it
        /// by the first AddCollaborator.
        /// </summary>
        void BuildComponents()
        {
            CornerRadius = ThemeCornerRadius.GetCornerRadius(ThemeCornerRadius.Name.CornerDefault);
            Padding = new Thickness(7);

            BorderBrush = ThemeBrushes.GetBrush(ThemeBrushes.Name.InteractableActiveBorderColour);
            BorderThickness = new Thickness(1);

            mEmptyCollaboratorsText = ControlBuilder.TextBlocks.CreateLabelTextBlock(
                PlasticLocalization.GetString(
                    PlasticLocalization.Name.EmptyCollaboratorsListMessage));
            mEmptyCollaboratorsText.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            mEmptyCollaboratorsText.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

            mCollaboratorsListPanel = new StackPanel();
            mCollaboratorsListPanel.Orientation = Avalonia.Layout.Orientation.Vertical;

            mScrollViewer = CreateScrollViewer();
            mScrollViewer.Margin = new Thickness(0, 7, 0, 0);
            // The 56 height is fixed, so longer lists scroll within it rather than growing the
            // panel.
            mScrollViewer.Height = 56;
            mScrollViewer.Content = mEmptyCollaboratorsText;

            mEventExceptionsCatcher.SetTemplateAppliedEvent(
                mScrollViewer, ScrollViewer_TemplateApplied);

            DockPanel container = new DockPanel();
            container.AddChildren(
                CreateHeaderPanel(), null, mScrollViewer, null, null);

            Child = container;
        }

        Panel CreateHeaderPanel()
        {
            DockPanel panel = new DockPanel();

            TextBlock mCurrentProjectLabel = ControlBuilder.TextBlocks.CreateLabelTextBlock(
                PlasticLocalization.GetString(PlasticLocalization.Name.CurrentProjectLabel));
            mCurrentProjectLabel.FontWeight = FontWeight.SemiBold;
            mCurrentProjectLabel.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

            // The button's click opens the selection dialog, which relies on the values stored by
            // Refresh.
            mAddCollaboratorButton = ControlBuilder.Buttons.CreateButton(
                PlasticLocalization.GetString(
                    PlasticLocalization.Name.AddCollaboratorButton));
            mAddCollaboratorButton.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            mAddCollaboratorButton.Padding = new Thickness(6, 0);
            mAddCollaboratorButton.MinHeight = 28;

            mEventExceptionsCatcher.SetClickEvent(
                mAddCollaboratorButton, AddCollaboratorButton_Click);

            panel.AddChildren(
                null, mCurrentProjectLabel, null, mAddCollaboratorButton, null);

            return panel;
        }

        static ScrollViewer CreateScrollViewer()
        {
            ScrollViewer scrollViewer = new ScrollViewer();
            scrollViewer.Background = ThemeBrushes.GetBrush(ThemeBrushes.Name.InputBackground);
            scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Auto-hide is off, so a needed scroll bar stays visible, and its thumb keeps the
            // minimum height set in VerticalScrollBar_TemplateApplied.
            scrollViewer.AllowAutoHide = false;
            return scrollViewer;
        }

        /// <summary>
        /// One row: avatar, name and delete button. It keeps the collaborator's SEID for
        /// GetCollaborators and duplicate checks, and reports its delete click to the owner with
        /// itself as the argument.
        /// </summary>
        class CollaboratorPanel : Grid
        {
            internal CollaboratorPanel(
                SEID collaborator, 
                string collaboratorName,
                Action<CollaboratorPanel> onDeleteButtonClicked)
            {
                mCollaborator = collaborator;
                mOnDeleteButtonClicked = onDeleteButtonClicked;

                BuildComponents(collaboratorName);
            }

            internal void Dispose()
            {
                mEventExceptionsCatcher.UnsetClickEvent(
                    mDeleteButton, DeleteButton_Click);
            }

            internal SEID GetCollaborator()
            {
                return mCollaborator;
            }

            /// <summary>
            /// The row does not remove itself; the owner's callback removes and disposes it.
            /// </summary>
            void DeleteButton_Click(object sender, RoutedEventArgs e)
            {
                mOnDeleteButtonClicked(this);
            }

            void BuildComponents(string collaboratorName)
            {
                Margin = new Thickness(0, 2);

                Control collaboratorImage = GetCollaboratorImage(collaboratorName);
                collaboratorImage.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                collaboratorImage.Margin = new Thickness(5, 0);

                TextBlock collaboratorNameLabel = ControlBuilder.TextBlocks.CreateTextBlock(collaboratorName);
                collaboratorNameLabel.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

                mDeleteButton = ControlBuilder.Buttons.CreateSmallFlatButton(
                    PlasticImages.GetImage(PlasticImages.Name.IconDelete),
                    PlasticLocalization.GetString(PlasticLocalization.Name.Delete));
                mDeleteButton.Margin = new Thickness(5, 0);

                mEventExceptionsCatcher.SetClickEvent(mDeleteButton, DeleteButton_Click);

                // The image and button columns size to their content, and the name column takes
                // the remaining width.
                ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Auto));
                ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Auto));

                Grid.SetColumn(collaboratorImage, 0);
                Grid.SetColumn(collaboratorNameLabel, 1);
                Grid.SetColumn(mDeleteButton, 2);

                Children.Add(collaboratorImage);
                Children.Add(collaboratorNameLabel);
                Children.Add(mDeleteButton);
            }

            static Control GetCollaboratorImage(string collaboratorName)
            {
                AvatarImage image = new AvatarImage();
                image.Width = IMAGE_SIZE;
                image.Height = IMAGE_SIZE;
                // The avatar is driven by the resolved user name, not by the SEID.
                image.UserName = collaboratorName;
                return image;
            }

            readonly SEID mCollaborator;
            readonly Action<CollaboratorPanel> mOnDeleteButtonClicked;

            Button mDeleteButton;

            const int IMAGE_SIZE = 24;

            /// <summary>
            /// Each row has its own catcher, so disposing one row unhooks only that row's delete
            /// click.
            /// </summary>
            readonly EventExceptionsCatcher mEventExceptionsCatcher =
                new EventExceptionsCatcher();
        }

        Button mAddCollaboratorButton;

        TextBlock mEmptyCollaboratorsText;

        StackPanel mCollaboratorsListPanel;
        ScrollViewer mScrollViewer;
        /// <summary>
        /// Stays null until the scroll viewer's template has been applied and contains the named
        /// scroll bar part.
        /// </summary>
        ScrollBar mVerticalScrollBar;

        string mOrganization;
        /// <summary>
        /// Set by Refresh and passed to the selection dialog together with mOrganization.
        /// </summary>
        string mProjectGuid;

        readonly Window mParentWindow;

        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();
    }
}
