using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

using Codice.Utils;

namespace AppUiFramework
{
    /// <summary>
    /// The frame of the GUI's dialogs: an optional title on top, the components in the middle
    /// and a bar of buttons at the bottom, in the order the platform puts them.
    /// </summary>
    public class PlasticDialog : Window
    {
        public PlasticDialog()
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            mTitle = ControlBuilder.TextBlocks.CreateTitle(string.Empty);
            mTitle.IsVisible = false;
            mTitle.Margin = ControlBuilder.Margin.DefaultBottom;
            DockPanel.SetDock(mTitle, Dock.Top);

            mButtons = new DockPanel();
            mButtons.Margin = ControlBuilder.Margin.DefaultTop;
            DockPanel.SetDock(mButtons, Dock.Bottom);

            mRoot = new DockPanel();
            mRoot.Margin = new Thickness(DIALOG_MARGIN);
            mRoot.Children.Add(mTitle);
            mRoot.Children.Add(mButtons);

            Content = mRoot;
        }

        /// <summary>
        /// Puts the positive button where the platform expects it: last on macOS, first elsewhere.
        /// </summary>
        public static void AddButtonsToPanelInSpecificOrder(
            Panel panel, Button negativeButton, Button positiveButton)
        {
            if (PlatformIdentifier.IsMac())
            {
                panel.Children.Add(negativeButton);
                panel.Children.Add(positiveButton);
                return;
            }

            panel.Children.Add(positiveButton);
            panel.Children.Add(negativeButton);
        }

        protected void SetTitle(string title)
        {
            mTitle.Text = title;
            mTitle.IsVisible = !string.IsNullOrEmpty(title);
        }

        protected void AddComponents(Control components)
        {
            mRoot.Children.Add(components);
        }

        /// <summary>
        /// leftControl, when given, sits at the left of the bar and the buttons at its right.
        /// </summary>
        protected void AddButtons(Control leftControl, params Button[] buttons)
        {
            if (leftControl != null)
            {
                DockPanel.SetDock(leftControl, Dock.Left);
                mButtons.Children.Add(leftControl);
            }

            mButtons.Children.Add(EntriesPacker.CreateRightAlignedButtonsPanel(buttons));
        }

        readonly TextBlock mTitle;
        readonly DockPanel mButtons;
        readonly DockPanel mRoot;

        const double DIALOG_MARGIN = 10;
    }
}
