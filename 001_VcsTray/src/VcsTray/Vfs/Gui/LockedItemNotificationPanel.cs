/*
 * Shows a notice that an item is locked: a warning header, the locked path, who holds the lock,
 * and a button that copies the path to the clipboard. The constructor builds every control once
 * with empty text. SetLockItemInfo later fills the text blocks and stores the Info that the copy
 * button reads, so a click before that call does nothing. The click handler is registered through
 * an EventExceptionsCatcher, and the owner removes it again by calling Dispose. Info is a small
 * immutable value whose equality and hash depend on both the path and the holder.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;

using AppUiFramework;
using AppUiFramework.Exceptions;
using AppUiFramework.Theme;
using static AppUiFramework.ControlBuilder;

using Codice.LogWrapper;

namespace VcsTray.Vfs.Gui
{
    internal class LockedItemNotificationPanel : DockPanel
    {
        /// <summary>
        /// BuildComponents assigns every text block and button field, so all other members rely on
        /// the constructor having run it.
        /// </summary>
        internal LockedItemNotificationPanel()
        {
            BuildComponents();
        }

        /// <summary>
        /// Each call replaces the stored Info and rewrites all three text blocks. The holder's name
        /// appears twice: after the localized label, and again on its own line.
        /// </summary>
        internal void SetLockItemInfo(Info notificationInfo)
        {
            mInfo = notificationInfo;

            // For example, a label string of "Locked by" and a LockedBy of "user1" produce "Locked
            // by user1".
            mLockedByTextBlock.Text = Localization.Get().GetString(
                Localization.Name.ItemLockedBy) +
                " " + mInfo.LockedBy;

            mFilePathTextBlock.Text = mInfo.LockedPath;
            mLockHolderTextBlock.Text = mInfo.LockedBy;
        }

        /// <summary>
        /// Removes the click handler through the same catcher instance that registered it in
        /// BuildButtonsPanel. No other resource is released here.
        /// </summary>
        internal void Dispose()
        {
            mEventExceptionsCatcher.UnsetClickEvent(
                mCopyPathButton, CopyPathButton_Click);
        }

        /// <summary>
        /// This is async void because it is an event handler. Any exception from the clipboard
        /// write is caught and logged at debug level, so a failed copy shows the user nothing.
        /// </summary>
        private async void CopyPathButton_Click(
            object sender, RoutedEventArgs e)
        {
            // mInfo stays null until SetLockItemInfo is called.
            if (mInfo == null)
                return;

            try
            {
                // GetTopLevel returns null while the panel is not attached to a window; in that
                // case nothing is copied.
                IClipboard clipboard =
                    TopLevel.GetTopLevel(this)?.Clipboard;

                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(mInfo.LockedPath);
                }
            }
            catch (Exception ex)
            {
                mLog.DebugFormat(
                    "Error copying path to clipboard: {0}",
                    ex.Message);
            }
        }

        private void BuildComponents()
        {
            Background = ThemeBrushes.GetBrush(
                ThemeBrushes.Name.WindowBackground);

            // The panel ends up with a single child, the content grid, even if it already had
            // children.
            Children.Clear();

            Children.Add(
                CreateContentPanel(
                    CreateTopPanel(),
                    BuildFileInfoPanel(),
                    BuildButtonsPanel()));
        }

        /// <summary>
        /// The three blocks, from top to bottom, hold the path, the label with the holder, and the
        /// holder alone. They start empty and are filled by SetLockItemInfo.
        /// </summary>
        private Panel BuildFileInfoPanel()
        {
            StackPanel result = new StackPanel
            {
                Margin = new Thickness(20, 0)
            };

            mFilePathTextBlock = TextBlocks.CreateMultilineTextBlock(string.Empty);
            mFilePathTextBlock.VerticalAlignment = VerticalAlignment.Center;
            // WrapWithOverflow breaks long paths at break opportunities. A segment with no break
            // point overflows instead of being split.
            mFilePathTextBlock.TextWrapping = TextWrapping.WrapWithOverflow;
            mFilePathTextBlock.Margin = new Thickness(0, 10, 0, 0);

            mLockedByTextBlock = TextBlocks.CreateMultilineTextBlock(string.Empty);
            mLockedByTextBlock.VerticalAlignment = VerticalAlignment.Center;
            mLockedByTextBlock.Margin = new Thickness(0, 10, 0, 0);

            mLockHolderTextBlock = TextBlocks.CreateMultilineTextBlock(string.Empty);
            mLockHolderTextBlock.VerticalAlignment = VerticalAlignment.Center;
            mLockHolderTextBlock.TextWrapping = TextWrapping.WrapWithOverflow;
            mLockHolderTextBlock.Margin = new Thickness(0, 10, 0, 0);

            result.Children.Add(mFilePathTextBlock);
            result.Children.Add(mLockedByTextBlock);
            result.Children.Add(mLockHolderTextBlock);

            return result;
        }

        private Panel BuildButtonsPanel()
        {
            StackPanel result = new StackPanel();

            result.Orientation = Orientation.Horizontal;
            result.HorizontalAlignment = HorizontalAlignment.Right;
            result.Margin = new Thickness(20);

            mCopyPathButton = Buttons.CreateButton(
                Localization.Get().GetString(Localization.Name.CopyPathButton));

            mCopyPathButton.MinWidth = 100;

            // The handler goes through the catcher rather than Click +=, and Dispose must use the
            // same catcher to remove it.
            mEventExceptionsCatcher.SetClickEvent(
                mCopyPathButton, CopyPathButton_Click);

            result.Children.Add(mCopyPathButton);

            return result;
        }

        private Panel CreateTopPanel()
        {
            StackPanel topPanel = new StackPanel();
            topPanel.Children.Add(CreateHeaderPanel());
            return topPanel;
        }

        private Panel CreateHeaderPanel()
        {
            DockPanel panel = new DockPanel
            {
                Margin = new Thickness(10)
            };

            Image icon = Images.CreateImage(
                PlasticImages.GetImage(PlasticImages.Name.NotificationWarning),
                Measures.ICON_SIZE,
                Measures.ICON_SIZE);

            icon.Margin = new Thickness(Measures.ICON_LEFT_MARGIN, 0, 0, 0);

            TextBlock title = TextBlocks.CreateTextBlock(
                Localization.Get().GetString(Localization.Name.ItemLockedTitle));

            title.FontWeight = FontWeight.SemiBold;
            title.VerticalAlignment = VerticalAlignment.Center;
            title.Margin = new Thickness(Measures.TITLE_LEFT_MARGIN, 0);

            panel.AddChildren(
                null,
                new Control[] { icon, title },
                null,
                null,
                null);

            return panel;
        }

        /// <summary>
        /// The rows are sized Auto, Star, Auto. The header and the buttons take their natural
        /// height, the info row takes all the remaining space, and this keeps the button row at the
        /// bottom.
        /// </summary>
        private static Panel CreateContentPanel(
            Panel topPanel,
            Panel infoPanel,
            Panel buttonsPanel)
        {
            Grid contentPanel = new Grid();

            RowDefinition topPanelRow = new RowDefinition(GridLength.Auto);
            RowDefinition infoPanelRow = new RowDefinition(1, GridUnitType.Star);
            RowDefinition buttonsPanelRow = new RowDefinition(GridLength.Auto);

            contentPanel.RowDefinitions.Add(topPanelRow);
            contentPanel.RowDefinitions.Add(infoPanelRow);
            contentPanel.RowDefinitions.Add(buttonsPanelRow);

            Grid.SetRow(topPanel, 0);
            Grid.SetRow(infoPanel, 1);
            Grid.SetRow(buttonsPanel, 2);

            contentPanel.Children.Add(topPanel);
            contentPanel.Children.Add(infoPanel);
            contentPanel.Children.Add(buttonsPanel);

            return contentPanel;
        }

        private static class Measures
        {
            internal const int ICON_SIZE = 22;
            internal const int ICON_LEFT_MARGIN = 8;
            internal const int TITLE_LEFT_MARGIN = 8;
        }

        /// <summary>
        /// Holds the lock details shown by the panel. Equals compares both strings ordinally, and
        /// equal instances produce equal hashes.
        /// </summary>
        public class Info
        {
            public readonly string LockedPath;
            public readonly string LockedBy;

            public Info(string lockedPath, string lockedBy)
            {
                LockedPath = lockedPath;
                LockedBy = lockedBy;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj))
                    return true;

                Info other = obj as Info;
                if (other == null)
                    return false;

                return string.Equals(LockedPath, other.LockedPath) &&
                    string.Equals(LockedBy, other.LockedBy);
            }

            public override int GetHashCode()
            {
                // The hash starts from a seed and folds in each field by multiply-and-add. Field
                // order matters: swapping the path and the holder generally gives a different
                // hash.
                int hash = -2027755774;
                hash = hash * -1521134295 + LockedPath.GetHashCode();
                hash = hash * -1521134295 + LockedBy.GetHashCode();
                return hash;
            }
        }

        /// <summary>
        /// One instance per panel, shared by BuildButtonsPanel and Dispose so that set and unset
        /// match.
        /// </summary>
        readonly EventExceptionsCatcher mEventExceptionsCatcher =
            new EventExceptionsCatcher();

        TextBlock mLockedByTextBlock;
        TextBlock mFilePathTextBlock;
        TextBlock mLockHolderTextBlock;
        Button mCopyPathButton;
        Info mInfo;

        static readonly ILog mLog = LogManager.GetLogger("LockedItemNotification");
    }
}
