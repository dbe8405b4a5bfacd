/*
 * Builds a notification panel with a header icon and title, a scrollable wrapped message and a
 * button that copies the notification text to the clipboard. The constructor builds the whole
 * control tree once and keeps references to the header image, title block, message block and copy
 * button. SetNotificationInfo later fills those same controls from an Info value and keeps that
 * value for the copy handler. The copy button's click handler is attached through an
 * EventExceptionsCatcher when the buttons are built, and Dispose detaches it through the same
 * catcher.
 */
using System;
using System.Text;

using AppUiFramework;
using AppUiFramework.Controls;
using AppUiFramework.Exceptions;
using static AppUiFramework.ControlBuilder;
using AppUiFramework.Theme;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

using Codice.LogWrapper;

namespace VcsTray.Vfs.Gui
{
    internal class GenericNotificationPanel : DockPanel
    {
        internal GenericNotificationPanel()
        {
            BuildComponents();
        }

        /// <summary>
        /// Relies on the constructor having built the controls. The icon goes through GetIconImage,
        /// so FixedDrive and any undefined value show the warning image.
        /// </summary>
        internal void SetNotificationInfo(Info notificationInfo)
        {
            mInfo = notificationInfo;

            mHeaderTitleTextBlock.Text = mInfo.Title;
            mMessageTextBlock.Text = mInfo.Message;
            mHeaderIconImage.Source = GetIconImage(notificationInfo.NotificationIcon);
        }

        /// <summary>
        /// Detaches the click handler that BuildButtonsPanel registered, using the same catcher
        /// instance that attached it.
        /// </summary>
        internal void Dispose()
        {
            mEventExceptionsCatcher.UnsetClickEvent(
                mCopyMessageButton, CopyMessageButton_Click);
        }

        /// <summary>
        /// As an async void event handler it has no caller to pass exceptions to, so the catch
        /// below logs any failure at debug level and drops it. Returns at once while no Info has
        /// been set.
        /// </summary>
        async void CopyMessageButton_Click(object sender, RoutedEventArgs e)
        {
            if (mInfo == null)
                return;

            try
            {
                StringBuilder sb = new();

                // The copied text is a separator, the application name, a separator, the title,
                // the message and a final separator, each on its own line.
                sb.AppendLine("---------------------------");
                sb.AppendLine(Localization.Get().GetString(
                    Localization.Name.ApplicationName));
                sb.AppendLine("---------------------------");

                sb.AppendLine(mInfo.Title);
                sb.AppendLine(mInfo.Message);

                sb.AppendLine("---------------------------");

                // TopLevel.GetTopLevel yields null while the panel is not attached to a window; in
                // that case nothing is copied and no error is raised.
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Error copying message to clipboard: {0}", ex.Message);
            }
        }

        void BuildComponents()
        {
            Background = ThemeBrushes.GetBrush(ThemeBrushes.Name.WindowBackground);
            // Clearing first means a second call rebuilds the tree instead of adding a second copy
            // beside the first.
            Children.Clear();

            Children.Add(
                CreateContentPanel(
                    CreateTopPanel(),
                    BuildInfoPanel(),
                    BuildButtonsPanel()));
        }

        Panel BuildInfoPanel()
        {
            StackPanel layout = new();
            layout.Margin = new Thickness(20, 0);

            mMessageTextBlock = TextBlocks.CreateTextBlock(string.Empty);
            // WrapWithOverflow breaks lines at word boundaries and lets a single word too long for
            // the width overflow.
            mMessageTextBlock.TextWrapping = TextWrapping.WrapWithOverflow;
            mMessageTextBlock.VerticalAlignment = VerticalAlignment.Top;

            Avalonia.Controls.ScrollViewer scrollViewer = new();
            scrollViewer.VerticalScrollBarVisibility =
                Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
            // Horizontal scrolling is disabled so the wrapped text takes the viewer's width. The
            // viewer is 42 to 100 units tall, and longer messages get a vertical scrollbar.
            scrollViewer.HorizontalScrollBarVisibility =
                Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
            scrollViewer.MinHeight = Measures.MESSAGE_TEXTBOX_MIN_HEIGHT;
            scrollViewer.MaxHeight = Measures.MESSAGE_TEXTBOX_MAX_HEIGHT;
            scrollViewer.Content = mMessageTextBlock;

            layout.Children.Add(scrollViewer);

            return layout;
        }

        Panel BuildButtonsPanel()
        {
            StackPanel layout = new();
            layout.Orientation = Orientation.Horizontal;
            layout.HorizontalAlignment = HorizontalAlignment.Right;
            layout.Margin = new Thickness(20);

            mCopyMessageButton = Buttons.CreateButton(
                Localization.Get().GetString(Localization.Name.CopyMessageButton));
            mCopyMessageButton.MinWidth = 100;
            // The catcher wraps the handler; Dispose must undo this registration through the same
            // catcher.
            mEventExceptionsCatcher.SetClickEvent(mCopyMessageButton, CopyMessageButton_Click);
            layout.Children.Add(mCopyMessageButton);

            return layout;
        }

        Panel CreateTopPanel()
        {
            StackPanel topPanel = new StackPanel();
            topPanel.Children.Add(CreateHeaderPanel());
            return topPanel;
        }

        Panel CreateHeaderPanel()
        {
            DockPanel layout = new();
            layout.Margin = new Thickness(10);

            // Starts with the warning image so the header shows an icon before SetNotificationInfo
            // supplies the real one.
            mHeaderIconImage = Images.CreateImage(
                GetIconImage(Info.Icon.Warning),
                Measures.ICON_SIZE,
                Measures.ICON_SIZE);
            mHeaderIconImage.Margin =
                new Thickness(Measures.ICON_LEFT_MARGIN, 0, 0, 0);

            mHeaderTitleTextBlock = TextBlocks.CreateTextBlock(string.Empty);
            mHeaderTitleTextBlock.FontWeight = FontWeight.DemiBold;
            mHeaderTitleTextBlock.VerticalAlignment = VerticalAlignment.Center;
            mHeaderTitleTextBlock.Margin =
                new Thickness(Measures.TITLE_LEFT_MARGIN, 0);

            layout.AddChildren<Control>(
                null, new Control[] { mHeaderIconImage, mHeaderTitleTextBlock });

            return layout;
        }

        static Panel CreateContentPanel(
            Panel topPanel,
            Panel infoPanel,
            Panel buttonsPanel)
        {
            Grid layout = new Grid();
            // The header row and buttons row size to their content; the star row gives the message
            // panel whatever height remains.
            layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            layout.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
            layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            Grid.SetRow(topPanel, 0);

            Grid.SetRow(infoPanel, 1);

            Grid.SetRow(buttonsPanel, 2);

            layout.Children.Add(topPanel);
            layout.Children.Add(infoPanel);
            layout.Children.Add(buttonsPanel);

            return layout;
        }

        static IImage GetIconImage(Info.Icon notificationIcon)
        {
            PlasticImages.Name iconImage;

            switch (notificationIcon)
            {
                case Info.Icon.Information:
                    iconImage = PlasticImages.Name.Information;
                    break;
                case Info.Icon.Warning:
                    iconImage = PlasticImages.Name.Warning;
                    break;
                case Info.Icon.Error:
                    iconImage = PlasticImages.Name.Error;
                    break;
                case Info.Icon.Lock:
                    iconImage = PlasticImages.Name.Lock;
                    break;
                // FixedDrive has no image of its own and shares the warning image, as does any
                // undefined enum value through default.
                case Info.Icon.FixedDrive:
                    iconImage = PlasticImages.Name.Warning;
                    break;
                default:
                    iconImage = PlasticImages.Name.Warning;
                    break;
            }
            return PlasticImages.GetImage(iconImage);
        }

        /// <summary>
        /// Immutable value holding what one notification shows. Two instances with the same icon,
        /// title and message compare equal.
        /// </summary>
        internal class Info
        {
            public enum Icon
            {
                Information,
                Warning,
                Error,
                Lock,
                FixedDrive
            }

            public readonly Icon NotificationIcon;
            public readonly string Title;
            public readonly string Message;

            public Info(Icon notificationIcon, string title, string message)
            {
                NotificationIcon = notificationIcon;
                Title = title;
                Message = message;
            }

            public override bool Equals(object obj)
            {
                // A reference match is equal without comparing fields.
                if (this == obj)
                    return true;

                if (!(obj is Info other))
                    return false;

                // The static string.Equals compares ordinally and treats two null strings as
                // equal.
                return object.Equals(NotificationIcon, other.NotificationIcon)
                    && string.Equals(Title, other.Title)
                    && string.Equals(Message, other.Message);
            }

            /// <summary>
            /// Combines the same three fields that Equals compares, so equal Infos produce equal
            /// hashes.
            /// </summary>
            public override int GetHashCode()
            {
                int result = -1506838728;
                result = result * -1521134295 + NotificationIcon.GetHashCode();
                result = result * -1521134295 + Title.GetHashCode();
                result = result * -1521134295 + Message.GetHashCode();
                return result;
            }
        }

        /// <summary>
        /// Sizes in Avalonia device-independent units; the two height limits bound the message
        /// scroll viewer.
        /// </summary>
        static class Measures
        {
            internal const int ICON_SIZE = 22;
            internal const int ICON_LEFT_MARGIN = 8;
            internal const int TITLE_LEFT_MARGIN = 8;
            internal const int MESSAGE_TEXTBOX_MIN_HEIGHT = 42;
            internal const int MESSAGE_TEXTBOX_MAX_HEIGHT = 100;
        }

        Avalonia.Controls.Image mHeaderIconImage;

        TextBlock mHeaderTitleTextBlock;
        TextBlock mMessageTextBlock;
        Button mCopyMessageButton;
        /// <summary>
        /// Null until SetNotificationInfo runs; the copy handler checks for that before building
        /// text.
        /// </summary>
        Info mInfo;

        readonly EventExceptionsCatcher mEventExceptionsCatcher = new();

        static readonly ILog mLog = LogManager.GetLogger(
            "GenericNotification");
    }
}
