/*
 * Displays a borderless, non-resizable notification window that stays out of the taskbar. A fixed
 * header with the application title and a close button sits above a content area for a
 * caller-supplied panel. The caller passes that panel to SetNotificationPanel, then calls
 * ShowNotification, which raises the window above others, shows it, moves it to the bottom-right
 * corner of the primary screen's working area and plays a beep. OnOpened repeats the positioning
 * once the window is first opened. The close button only hides the window, so the same instance
 * can be shown again, and then raises OnNotificationClosed. Positioning caps the window to the
 * working area minus a margin and converts its logical size to physical pixels using the render
 * scaling.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Media;

using AppUiFramework;
using static AppUiFramework.ControlBuilder;
using AppUiFramework.Theme;

using Codice.LogWrapper;

namespace VcsTray.Vfs.Gui
{
    internal class NotificationWindow : Window
    {
        /// <summary>
        /// Raised only by the header close button, after hiding. A direct HideNotification call
        /// does not raise it.
        /// </summary>
        internal Action OnNotificationClosed;

        internal NotificationWindow()
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            ShowInTaskbar = false;
            CanResize = false;
            SystemDecorations = SystemDecorations.None;
            Background = ThemeBrushes.GetBrush(ThemeBrushes.Name.WindowBackground);
            // The width is fixed in code, and the height follows the content up to the MaxHeight
            // set by TrySetWindowBounds.
            SizeToContent = SizeToContent.Height;

            BuildComponents();
        }

        /// <summary>
        /// Only one notification panel is hosted at a time; any previous one is removed.
        /// </summary>
        internal void SetNotificationPanel(Control notificationPanel)
        {
            mNotificationContentPanel.Children.Clear();
            mNotificationContentPanel.Children.Add(notificationPanel);
        }

        /// <summary>
        /// Positioning runs after Show so that Bounds can reflect the real size. If positioning
        /// bails out (no screen, or a working area smaller than the margins), the window stays
        /// wherever the platform placed it.
        /// </summary>
        internal void ShowNotification()
        {
            Topmost = true;
            Show();
            PositionWindow();

            try
            {
                // Any exception from playing the sound is logged at debug level and ignored, so
                // the notification still appears.
                System.Media.SystemSounds.Beep.Play();
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Error playing notification sound: {0}", ex.Message);
            }
        }

        /// <summary>
        /// On the first show, layout may now have produced real bounds, so the window is positioned
        /// again using them.
        /// </summary>
        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            PositionWindow();
        }

        /// <summary>
        /// Hiding keeps the window alive for reuse, and Topmost is cleared so the hidden window no
        /// longer claims the top layer.
        /// </summary>
        internal void HideNotification()
        {
            Hide();
            Topmost = false;
        }

        void CloseSymbol_Click(object sender, RoutedEventArgs e)
        {
            HideNotification();

            if (OnNotificationClosed != null)
                OnNotificationClosed();
        }

        /// <summary>
        /// The steps run in a fixed order: find the working area, get the scaling, constrain Width
        /// and MaxHeight, measure the resulting size, then compute the position. Any failed step
        /// leaves Position unchanged.
        /// </summary>
        void PositionWindow()
        {
            int margin = Measures.NOTIFICATION_SCREEN_MARGIN;

            if (!TryGetPrimaryWorkingArea(out PixelRect workingArea))
                return;

            double renderScaling = GetRenderScaling();

            if (!TrySetWindowBounds(workingArea, margin, renderScaling))
                return;

            // Bounds can be zero before the first layout, in which case the set Width and Height
            // are used instead.
            Size actualWindowSize = GetActualWindowSize(Bounds, Width, Height);

            PixelPoint windowPosition = CalculateBottomRightPosition(
                workingArea,
                margin,
                actualWindowSize,
                renderScaling);

            Position = windowPosition;
        }

        /// <summary>
        /// The working area is in physical pixels and excludes areas such as taskbars.
        /// </summary>
        bool TryGetPrimaryWorkingArea(out PixelRect workingArea)
        {
            Avalonia.Platform.Screen screen = GetPrimaryScreen(Screens.All);

            if (screen == null)
            {
                workingArea = default;
                return false;
            }

            workingArea = screen.WorkingArea;
            return true;
        }

        /// <summary>
        /// The margin is subtracted in pixels before dividing by the scaling to get logical units.
        /// Example: a 1920x1040 area with margin 10 and scaling 1.5 gives available sizes of
        /// 1266.67 and 680, so Width becomes min(360, 1266.67) = 360 and MaxHeight becomes 680.
        /// </summary>
        bool TrySetWindowBounds(PixelRect workingArea, int margin, double renderScaling)
        {
            double availableWidth = (workingArea.Width - margin * 2) / renderScaling;
            if (availableWidth <= 0)
                return false;

            double availableHeight = (workingArea.Height - margin * 2) / renderScaling;
            if (availableHeight <= 0)
                return false;

            double maxWidth = Math.Min(Measures.NOTIFICATION_WIDTH, availableWidth);
            Width = maxWidth;
            MaxWidth = maxWidth;
            MaxHeight = availableHeight;

            return true;
        }

        /// <summary>
        /// Returns null for an empty list, and falls back to the first screen when none is marked
        /// primary.
        /// </summary>
        static Avalonia.Platform.Screen GetPrimaryScreen(
            System.Collections.Generic.IReadOnlyList<Avalonia.Platform.Screen> screens)
        {
            if (screens.Count == 0) return null;
            Avalonia.Platform.Screen result = screens[0];

            foreach (Avalonia.Platform.Screen screen in screens)
            {
                if (!screen.IsPrimary) continue;
                result = screen;
                break;
            }

            return result;
        }

        /// <summary>
        /// Example: for a working area at (0,0) of size 1920x1040, a 360x200 logical window and
        /// scaling 1.5, the window is 540x300 px, so x = 1920-540-10 = 1370 and y = 1040-300-10 =
        /// 730. Ceiling rounds partial pixels up, keeping the full margin on the right and bottom.
        /// </summary>
        static PixelPoint CalculateBottomRightPosition(
            PixelRect workingArea,
            int margin,
            Size actualWindowSize,
            double renderScaling)
        {
            int windowWidthPixels = (int)Math.Ceiling(actualWindowSize.Width * renderScaling);
            int windowHeightPixels = (int)Math.Ceiling(actualWindowSize.Height * renderScaling);

            int x = (workingArea.X + workingArea.Width) - windowWidthPixels - margin;
            int y = (workingArea.Y + workingArea.Height) - windowHeightPixels - margin;

            return ClampPositionToWorkingArea(
                new PixelPoint(x, y),
                workingArea,
                margin);
        }

        static Size GetActualWindowSize(
            Rect bounds,
            double width,
            double height)
        {
            double actualWidth = bounds.Width > 0 ? bounds.Width : width;
            double actualHeight = bounds.Height > 0 ? bounds.Height : height;
            return new Size(actualWidth, actualHeight);
        }

        /// <summary>
        /// Only the left and top limits are enforced. A window larger than the area keeps its
        /// top-left corner at the margin and extends past the bottom-right.
        /// </summary>
        static PixelPoint ClampPositionToWorkingArea(
            PixelPoint position,
            PixelRect workingArea,
            int margin)
        {
            int minX = workingArea.X + margin;
            int minY = workingArea.Y + margin;

            int clampedX = position.X < minX ? minX : position.X;
            int clampedY = position.Y < minY ? minY : position.Y;

            return new PixelPoint(clampedX, clampedY);
        }

        /// <summary>
        /// A non-positive scaling is treated as 1, so the divisions in TrySetWindowBounds and the
        /// multiplications in CalculateBottomRightPosition stay meaningful.
        /// </summary>
        double GetRenderScaling()
        {
            if (RenderScaling <= 0)
                return 1;

            return RenderScaling;
        }

        /// <summary>
        /// In the DockPanel, the header and the spacer are docked at the top. The content panel is
        /// the last child, so it fills the remaining space.
        /// </summary>
        void BuildComponents()
        {
            Width = Measures.NOTIFICATION_WIDTH;

            DockPanel result = new DockPanel();

            Control headerPanel = BuildNotificationHeaderPanel();
            DockPanel.SetDock(headerPanel, Dock.Top);

            Control spacingBetweenHeaderAndContent = new Border { Height = Measures.CONTENT_TOP_MARGIN };
            DockPanel.SetDock(spacingBetweenHeaderAndContent, Dock.Top);

            mNotificationContentPanel = new DockPanel
            {
                Margin = new Thickness(Measures.CONTENT_LEFT_MARGIN, 0, 0, 0)
            };

            result.Children.Add(headerPanel);
            result.Children.Add(spacingBetweenHeaderAndContent);
            result.Children.Add(mNotificationContentPanel);

            Content = result;
        }

        /// <summary>
        /// Returns a stack holding the header row and a separator beneath it. In the row, children
        /// without a set Dock default to the left, so the title follows the padding and the logo.
        /// The right padding is added before the close panel so that it takes the far right edge.
        /// The close panel, as the last child, fills what is left, and its right-aligned button
        /// sits against that padding.
        /// </summary>
        Control BuildNotificationHeaderPanel()
        {
            StackPanel contentPanel = new StackPanel();

            DockPanel result = new DockPanel
            {
                Height = Measures.HEADER_PANEL_HEIGHT,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(10)
            };

            Image icon = new Image
            {
                Source = PlasticImages.GetImage(PlasticImages.Name.UnityPlasticLogo16),
                Width = Measures.PLASTIC_LOGO_SIDE,
                Height = Measures.PLASTIC_LOGO_SIDE,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            TextBlock title = TextBlocks.CreateTextBlock(
                Localization.Get().GetString(
                    Localization.Name.ApplicationName));

            title.FontWeight = FontWeight.SemiBold;
            title.VerticalAlignment = VerticalAlignment.Center;
            title.HorizontalAlignment = HorizontalAlignment.Left;
            title.Margin = new Thickness(Measures.TITLE_LEFT_MARGIN, 0);

            Button closeSymbol = Buttons.CreateButton("×");
            closeSymbol.Width = Measures.HEADER_PANEL_HEIGHT;
            closeSymbol.Height = Measures.HEADER_PANEL_HEIGHT;
            closeSymbol.VerticalAlignment = VerticalAlignment.Center;
            closeSymbol.HorizontalAlignment = HorizontalAlignment.Right;
            closeSymbol.Background = Brushes.Transparent;
            closeSymbol.BorderBrush = Brushes.Transparent;
            closeSymbol.BorderThickness = new Thickness(0);
            closeSymbol.Padding = new Thickness(0);
            // Clicking hides the window and raises OnNotificationClosed.
            closeSymbol.Click += CloseSymbol_Click;

            DockPanel topLeftRightPadding = new DockPanel
            {
                Width = Measures.HEADER_LEFT_MARGIN
            };
            DockPanel.SetDock(topLeftRightPadding, Dock.Left);

            DockPanel topLeftPanel = new DockPanel { Width = Measures.PLASTIC_LOGO_SIDE + Measures.HEADER_LEFT_MARGIN };
            DockPanel.SetDock(topLeftPanel, Dock.Left);

            topLeftPanel.Children.Add(icon);

            DockPanel topRightPanel = new DockPanel();
            DockPanel.SetDock(topRightPanel, Dock.Right);
            topRightPanel.Children.Add(closeSymbol);

            DockPanel topRightRightPadding = new DockPanel { Width = Measures.CLOSE_BUTTON_RIGHT_MARGIN };
            DockPanel.SetDock(topRightRightPadding, Dock.Right);

            result.Children.Add(topLeftRightPadding);
            result.Children.Add(topLeftPanel);
            result.Children.Add(title);
            result.Children.Add(topRightRightPadding);
            result.Children.Add(topRightPanel);

            DockPanel.SetDock(result, Dock.Top);

            contentPanel.Children.Add(result);
            contentPanel.Children.Add(Separators.CreateHorizontalSeparator());

            return contentPanel;
        }

        DockPanel mNotificationContentPanel;

        static readonly ILog mLog = LogManager.GetLogger("NotificationWindow");

        /// <summary>
        /// These values are in logical units, except NOTIFICATION_SCREEN_MARGIN, which positioning
        /// applies in physical pixels.
        /// </summary>
        private static class Measures
        {
            internal const int NOTIFICATION_WIDTH = 360;
            internal const int HEADER_PANEL_HEIGHT = 22;
            internal const int PLASTIC_LOGO_SIDE = 24;
            internal const int REGULAR_MARGIN = 16;
            internal const int HEADER_LEFT_MARGIN = 8;
            internal const int TITLE_LEFT_MARGIN = 8;
            internal const int CONTENT_TOP_MARGIN = 8;
            internal const int CONTENT_LEFT_MARGIN = 8;
            internal const int CLOSE_BUTTON_RIGHT_MARGIN = 2;
            internal const int NOTIFICATION_SCREEN_MARGIN = 10;
        }
    }
}
