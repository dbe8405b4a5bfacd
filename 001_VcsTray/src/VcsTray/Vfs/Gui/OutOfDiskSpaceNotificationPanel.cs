/*
 * Shows an out-of-disk-space notice: a header with an info icon and a localized title, a
 * description built by formatting a localized message with the affected path, the path itself on
 * its own line, and a button that copies that path to the clipboard. The constructor builds every
 * control once, with empty texts. SetOutOfDiskSpaceInfo must then be called to fill the texts and
 * store the Info that the copy button reads; until it is, a click does nothing. Dispose detaches
 * the click handler that BuildButtonsPanel attached, and the nested Info holds the path and
 * compares by it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

using AppUiFramework;
using AppUiFramework.Exceptions;
using AppUiFramework.Theme;

using Codice.LogWrapper;

using ControlBuilder = AppUiFramework.ControlBuilder;

namespace VcsTray.Vfs.Gui
{
    internal class OutOfDiskSpaceNotificationPanel : DockPanel
    {
        static readonly ILog mLog = LogManager.GetLogger("OutOfDiskSpaceNotification");
 
        private TextBlock mDescriptionTextBlock;
        private TextBlock mAffectedPathTextBlock;
        private Button mCopyPathButton;

        /// <summary>
        /// The last Info passed to SetOutOfDiskSpaceInfo; null until the first call, which turns
        /// the copy handler into a no-op.
        /// </summary>
        private Info mInfo;
        /// <summary>
        /// Dispose detaches the click handler through this same instance that BuildButtonsPanel
        /// attached it with.
        /// </summary>
        private readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();

        internal OutOfDiskSpaceNotificationPanel()
        {
            BuildComponents();
        }

        /// <summary>
        /// PlasticFsNotification reuses one panel, so each call overwrites the previous
        /// notification's texts and path. The localized text is used as a format string: a {0} in
        /// it receives the path, e.g. path C:\ws fills "{0}" with C:\ws.
        /// </summary>
        internal void SetOutOfDiskSpaceInfo(Info notificationInfo)
        {
            mInfo = notificationInfo;

            string message = Localization.Get().GetString(Localization.Name.OutOfDiskSpaceText);
            mDescriptionTextBlock.Text = string.Format(message, notificationInfo.AffectedPath);
            mAffectedPathTextBlock.Text = notificationInfo.AffectedPath;
        }

        /// <summary>
        /// Only the click handler is detached; the controls stay in the tree.
        /// </summary>
        internal void Dispose()
        {
            mEventExceptionsCatcher.UnsetClickEvent(mCopyPathButton, CopyPathButton_Click);
        }

        /// <summary>
        /// Any exception from the clipboard call is caught and logged at debug level, so a failed
        /// copy is silently ignored instead of escaping this async void handler.
        /// </summary>
        async void CopyPathButton_Click(object sender, RoutedEventArgs e)
        {
            if (mInfo == null)
                return;

            try
            {
                // The top level is null while the panel is not attached to a window, and its
                // clipboard may also be missing; either case copies nothing.
                TopLevel topLevel = TopLevel.GetTopLevel(this);
                if (topLevel?.Clipboard != null)
                {
                    await topLevel.Clipboard.SetTextAsync(mInfo.AffectedPath);
                }
            }
            catch (System.Exception ex)
            {
                mLog.DebugFormat("Error copying path to clipboard: {0}", ex.Message);
            }
        }

        private void BuildComponents()
        {
            Background = ThemeBrushes.GetBrush(ThemeBrushes.Name.GenericPanelBackground);

            // Clearing first leaves the grid as the single child even if this runs again.
            Children.Clear();
            Children.Add(CreateContentPanel(
                CreateTopPanel(),
                BuildFileInfoPanel(),
                BuildButtonsPanel()));
        }

        private Panel BuildFileInfoPanel()
        {
            var stackPanel = new StackPanel { Margin = new Thickness(20, 0) };

            // Text stays empty until SetOutOfDiskSpaceInfo fills it in.
            mDescriptionTextBlock = ControlBuilder.TextBlocks.CreateMultilineTextBlock(string.Empty);
            mDescriptionTextBlock.VerticalAlignment = VerticalAlignment.Center;
            mDescriptionTextBlock.TextWrapping = TextWrapping.WrapWithOverflow;

            mAffectedPathTextBlock = ControlBuilder.TextBlocks.CreateMultilineTextBlock(string.Empty);
            mAffectedPathTextBlock.VerticalAlignment = VerticalAlignment.Center;
            mAffectedPathTextBlock.TextWrapping = TextWrapping.WrapWithOverflow;
            // The top margin separates the path from the description above it.
            mAffectedPathTextBlock.Margin = new Thickness(0, 10, 0, 0);

            stackPanel.Children.Add(mDescriptionTextBlock);
            stackPanel.Children.Add(mAffectedPathTextBlock);

            return stackPanel;
        }

        private Panel BuildButtonsPanel()
        {
            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(20)
            };

            // Kept in a field so Dispose can detach the same handler from this button.
            mCopyPathButton = ControlBuilder.Buttons.CreateButton(
                Localization.Get().GetString(Localization.Name.CopyPathButton));
            mCopyPathButton.MinWidth = 100;
            mEventExceptionsCatcher.SetClickEvent(mCopyPathButton, CopyPathButton_Click);

            stackPanel.Children.Add(mCopyPathButton);

            return stackPanel;
        }

        private Panel CreateTopPanel()
        {
            var stackPanel = new StackPanel();
            stackPanel.Children.Add(CreateHeaderPanel());
            return stackPanel;
        }

        private Panel CreateHeaderPanel()
        {
            var dockPanel = new DockPanel { Margin = new Thickness(10) };

            Avalonia.Controls.Image icon = ControlBuilder.Images.CreateImage(
                PlasticImages.GetImage(PlasticImages.Name.DialogStatusInfo),
                Measures.ICON_SIZE, Measures.ICON_SIZE);
            icon.Margin = new Thickness(Measures.ICON_LEFT_MARGIN, 0, 0, 0);

            TextBlock title = ControlBuilder.TextBlocks.CreateTextBlock(
                Localization.Get().GetString(Localization.Name.OutOfDiskSpaceTitle));
            title.FontWeight = FontWeight.SemiBold;
            title.VerticalAlignment = VerticalAlignment.Center;
            title.Margin = new Thickness(Measures.TITLE_LEFT_MARGIN, 0);

            dockPanel.AddChildren<Control>(null, new Control[] { icon, title });

            return dockPanel;
        }

        /// <summary>
        /// Top and buttons rows size to their content, while the info row has star height and takes
        /// all remaining space, so a long wrapped path grows the middle section and the button
        /// stays at the bottom.
        /// </summary>
        static Panel CreateContentPanel(
          Panel topPanel,
          Panel infoPanel,
          Panel buttonsPanel)
        {
            Grid result = new Grid();

            var topRow = new RowDefinition(GridLength.Auto);
            var infoRow = new RowDefinition(1, GridUnitType.Star);
            var buttonsRow = new RowDefinition(GridLength.Auto);

            result.RowDefinitions.Add(topRow);
            result.RowDefinitions.Add(infoRow);
            result.RowDefinitions.Add(buttonsRow);

            Grid.SetRow(topPanel, 0);
            Grid.SetRow(infoPanel, 1);
            Grid.SetRow(buttonsPanel, 2);

            result.Children.Add(topPanel);
            result.Children.Add(infoPanel);
            result.Children.Add(buttonsPanel);

            return result;
        }

        public class Info
        {
            public readonly string AffectedPath;

            public Info(string affectedPath)
            {
                AffectedPath = affectedPath;
            }

            /// <summary>
            /// string.Equals compares ordinally and case-sensitively; two Infos with null paths are
            /// equal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (this == obj)
                    return true;

                Info other = obj as Info;

                if (other == null)
                    return false;

                return string.Equals(AffectedPath, other.AffectedPath);
            }

            /// <summary>
            /// Hashes the same path that Equals compares, so equal Infos get equal hashes.
            /// </summary>
            public override int GetHashCode()
            {
                return AffectedPath.GetHashCode();
            }
        }

        /// <summary>
        /// Layout sizes, in Avalonia's device-independent units, for the header icon and title.
        /// </summary>
        static class Measures
        {
            internal const int ICON_SIZE = 22;
            internal const int ICON_LEFT_MARGIN = 8;
            internal const int TITLE_LEFT_MARGIN = 8;
        }
    }
}
