using System.Threading;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using Codice.Utils;

namespace AppUiFramework
{
    /// <summary>
    /// The frame of the GUI's dialogs: an optional title on top, the components in the middle
    /// and a bar of buttons at the bottom, in the order the platform puts them.
    /// </summary>
    public class PlasticDialog : Window, IPlasticDialogCloser
    {
        public PlasticDialog()
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            mTitle = ControlBuilder.TextBlocks.CreateTitle(string.Empty);
            mTitle.IsVisible = false;
            mTitle.Margin = ControlBuilder.Margin.DefaultBottom;
            DockPanel.SetDock(mTitle, Dock.Top);

            mExplanation = ControlBuilder.TextBlocks.CreateMultilineTextBlock(string.Empty);
            mExplanation.IsVisible = false;
            mExplanation.Margin = ControlBuilder.Margin.DefaultBottom;
            DockPanel.SetDock(mExplanation, Dock.Top);

            mButtons = new DockPanel();
            mButtons.Margin = ControlBuilder.Margin.DefaultTop;
            DockPanel.SetDock(mButtons, Dock.Bottom);

            mRoot = new DockPanel();
            mRoot.Margin = new Thickness(DIALOG_MARGIN);
            mRoot.Children.Add(mTitle);
            mRoot.Children.Add(mExplanation);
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

        /// <summary>
        /// Shows the dialog modal to the owner and returns its result once it is closed, running
        /// the UI loop meanwhile.
        /// </summary>
        public T ShowDialogSync<T>(Window owner)
        {
            Task<T> dialogTask = ShowDialog<T>(owner);

            CancellationTokenSource closed = new CancellationTokenSource();
            dialogTask.ContinueWith(
                (task) => closed.Cancel(), TaskScheduler.FromCurrentSynchronizationContext());

            Dispatcher.UIThread.MainLoop(closed.Token);
            return dialogTask.Result;
        }

        void IPlasticDialogCloser.CloseDialog()
        {
            Close(DialogResult.Ok);
        }

        protected void SetExplanation(string explanation)
        {
            mExplanation.Text = explanation;
            mExplanation.IsVisible = !string.IsNullOrEmpty(explanation);
        }

        /// <summary>
        /// More than one component are stacked from top to bottom.
        /// </summary>
        protected void AddComponents(params Control[] components)
        {
            if (components.Length == 1)
            {
                mRoot.Children.Add(components[0]);
                return;
            }

            mRoot.Children.Add(EntriesPacker.CreateVPanel(components));
        }

        /// <summary>
        /// The panel sits at the left of the buttons bar.
        /// </summary>
        protected void AddLeftPanelInButtonsArea(Control leftPanel)
        {
            DockPanel.SetDock(leftPanel, Dock.Left);
            mButtons.Children.Insert(0, leftPanel);
        }

        /// <summary>
        /// The positive and negative buttons go in the platform's order; the extra one, when
        /// given, goes before them. The extra one may be null, and so may one of the others.
        /// </summary>
        protected void AddButtons(Button positiveButton, Button negativeButton, Button extraButton = null)
        {
            StackPanel buttonsPanel = (StackPanel)EntriesPacker.CreateRightAlignedButtonsPanel();

            if (extraButton != null)
                buttonsPanel.Children.Add(extraButton);

            if (positiveButton != null && negativeButton != null)
                AddButtonsToPanelInSpecificOrder(buttonsPanel, negativeButton, positiveButton);
            else
                buttonsPanel.Children.Add(positiveButton ?? negativeButton);

            mButtons.Children.Add(buttonsPanel);
        }

        readonly TextBlock mTitle;
        readonly TextBlock mExplanation;
        readonly DockPanel mButtons;
        readonly DockPanel mRoot;

        const double DIALOG_MARGIN = 10;
    }
}
