/*
 * Shows a centred "files are up to date" empty state: an image, a headline, an explanation line
 * and a hidden stage label. Refresh only writes the sync stage into that label. Nothing in this
 * class makes the label visible, so the stage text is not shown by it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

using AppUiFramework;
using AppUiFramework.Theme;

namespace VcsTray.TrayApp.Activity
{
    internal class UpToDatePanel : Grid
    {
        internal UpToDatePanel()
        {
            BuildComponents();
        }

        internal void Refresh(CloudDrive.SyncStatus.Stage stage)
        {
            // ToString gives the enum member name, producing text of the form "(stage: Name)"; a
            // value with no defined member appears as its number.
            mStageTextBlock.Text = string.Format("(stage: {0})", stage.ToString());
        }

        void BuildComponents()
        {
            ColumnDefinition columnDef1 = new ColumnDefinition();
            ColumnDefinition columnDef2 = new ColumnDefinition();
            ColumnDefinition columnDef3 = new ColumnDefinition();

            // Equal star columns on both sides absorb the extra width, so the auto-sized middle
            // column holding the content is centred.
            columnDef1.Width = new GridLength(1, GridUnitType.Star);
            columnDef2.Width = GridLength.Auto;
            columnDef3.Width = new GridLength(1, GridUnitType.Star);

            ColumnDefinitions.Add(columnDef1);
            ColumnDefinitions.Add(columnDef2);
            ColumnDefinitions.Add(columnDef3);

            Panel panel = CreateContentPanel();

            Grid.SetColumn(panel, 1);
            Children.Add(panel);
        }

        Panel CreateContentPanel()
        {
            var stackPanel = new StackPanel();
            stackPanel.Orientation = Orientation.Vertical;

            var imageEmptyState = ControlBuilder.Images.CreateImage(
                PlasticImages.GetImage(
                    PlasticImages.Name.ImageSyncOk_128_b,
                    ThemeBrushes.Name.EmptyStateImageFill),
                IMAGE_SIZE, IMAGE_SIZE);
            imageEmptyState.Margin = new Thickness(0, 20, 0, 0);

            var labelEmptyState = ControlBuilder.TextBlocks.CreateEmptyStateMessage(
                "Your files are up to date");
            labelEmptyState.Margin = new Thickness(0, 20, 0, 10);

            var explanationLabel = ControlBuilder.TextBlocks.CreateTextBlock(
                "Activity on your files will be shown here");

            mStageTextBlock = ControlBuilder.TextBlocks.CreateTextBlock();
            mStageTextBlock.HorizontalAlignment = HorizontalAlignment.Center;
            // Hidden from the start; Refresh changes only its text, never its visibility.
            mStageTextBlock.IsVisible = false;

            stackPanel.Children.Add(imageEmptyState);
            stackPanel.Children.Add(labelEmptyState);
            stackPanel.Children.Add(explanationLabel);
            stackPanel.Children.Add(mStageTextBlock);

            return stackPanel;
        }

        TextBlock mStageTextBlock;

        const double IMAGE_SIZE = 65;
    }
}
