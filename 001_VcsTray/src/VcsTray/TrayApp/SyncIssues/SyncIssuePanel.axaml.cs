/*
 * A list row that shows one sync error: a 20-pixel icon, the path and the error text, with a
 * separator under every row except the last. The workspace path and the last item are fixed at
 * construction. The row content is filled from DataContext whenever it changes to an ErrorMessage.
 * When attached inside a ListBoxItem, the row clears that item's padding, and the icon is chosen
 * by checking the file system.
 */
using System.IO;

using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Layout;
using Avalonia.Media;

using Codice.CM.Common;
using AppUiFramework;
using static AppUiFramework.ControlBuilder;
using AppUiFramework.Theme;

namespace VcsTray.TrayApp.SyncIssues
{
    internal class SyncIssuePanel : DockPanel
    {
        /// <summary>
        /// lastItem is kept so SetData can hide the separator on the final row.
        /// </summary>
        internal SyncIssuePanel(string wkPath, ErrorMessage lastItem)
        {
            mWkPath = wkPath;
            mLastItem = lastItem;

            BuildComponents();
        }

        protected override void OnDataContextChanged(System.EventArgs e)
        {
            base.OnDataContextChanged(e);
            // Any other DataContext value, including null, leaves the previously shown content
            // unchanged.
            var errorMessage = DataContext as ErrorMessage;
            if (errorMessage == null)
                return;

            SetData(errorMessage);
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            // Outside a ListBoxItem nothing changes; inside one, the item's padding is zeroed so
            // the row's own 8-pixel side margin sets the spacing.
            ListBoxItem item = VisualTreeFinder.FindParent<ListBoxItem>(this);

            if (item == null)
                return;

            item.Padding = new Thickness(0);
        }

        void SetData(ErrorMessage errorMessage)
        {
            // Both text blocks trim with an ellipsis, so the tooltip carries the full path and
            // error on two lines.
            string tooltipText = errorMessage.Path + System.Environment.NewLine + errorMessage.Error;

            mImage.Source = GetIcon(mWkPath, errorMessage.Path);
            mPathTextBlock.Text = errorMessage.Path;
            mErrorTextBlock.Text = errorMessage.Error;

            ToolTip.SetTip(mPathTextBlock, tooltipText);
            ToolTip.SetTip(mErrorTextBlock, tooltipText);

            // The separator is hidden only for the ErrorMessage passed as lastItem to the
            // constructor, using the != operator.
            mHorizontalSeparator.IsVisible = errorMessage != mLastItem;
        }

        static IImage GetIcon(string wkPath, string errorRelativePath)
        {
            // The error path is combined with the workspace path. An existing directory gets the
            // folder icon; anything else, including a path no longer on disk, gets the file icon
            // for that full path.
            string fullPath = Path.Combine(wkPath, errorRelativePath);

            if (Directory.Exists(fullPath))
                return AppUiFramework.PlasticImages.GetDirectoryIcon();

            return AppUiFramework.PlasticImages.GetFileIcon(fullPath);
        }

        void BuildComponents()
        {
            Background = Brushes.Transparent;

            Margin = new Thickness(8, 0);

            mImage = ControlBuilder.Images.CreateImage();
            mImage.VerticalAlignment = VerticalAlignment.Center;
            mImage.Width = mImage.Height = 20;

            DockPanel dockPanel = new DockPanel();

            dockPanel.AddChildren(null,
                mImage, CreateContentPanel(), null, null);

            dockPanel.Margin = new Thickness(0, 10);

            mHorizontalSeparator = ControlBuilder.Separators.CreateHorizontalSeparator();

            this.AddChildren(null, null,
                dockPanel, null, mHorizontalSeparator);
        }

        Control CreateContentPanel()
        {
            StackPanel panel = new StackPanel();
            panel.Margin = ControlBuilder.Margin.DefaultLeft;
            panel.VerticalAlignment = VerticalAlignment.Center;

            mPathTextBlock = ControlBuilder.TextBlocks.CreateTextBlock();
            mPathTextBlock.TextTrimming = TextTrimming.CharacterEllipsis;

            mErrorTextBlock = ControlBuilder.TextBlocks.CreateTextBlock();
            mErrorTextBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            // The error line uses the smaller detail font and sits 3 pixels below the path.
            mErrorTextBlock.FontSize = ThemeFontSizes.GetFontSize(
                ThemeFontSizes.Name.SmallDetail);
            mErrorTextBlock.Margin = new Thickness(0, 3, 0, 0);

            panel.Children.Add(mPathTextBlock);
            panel.Children.Add(mErrorTextBlock);

            return panel;
        }

        Image mImage;
        TextBlock mPathTextBlock;
        TextBlock mErrorTextBlock;
        Panel mHorizontalSeparator;

        readonly string mWkPath;
        readonly ErrorMessage mLastItem;
    }
}
