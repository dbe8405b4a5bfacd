/*
 * Shows download progress for one workspace: a centred header with a download image and a
 * "workspace@organization" label, above a status line, a progress bar and a trimmed details line.
 * The constructor builds every control once and keeps the changing ones in fields. Refresh then
 * only rewrites their values, so it relies on BuildComponents having run first.
 */
using System.IO;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

using AppUiFramework;
using AppUiFramework.Theme;

using PlasticGui;
using PlasticGui.WorkspaceWindow;

namespace VcsTray.TrayApp.Activity
{
    internal class DownloadProgressPanel : StackPanel
    {
        internal DownloadProgressPanel()
        {
            BuildComponents();
        }

        /// <summary>
        /// Takes only the last path segment of wkPath, so "/home/u/proj" with organization "acme"
        /// shows "proj@acme". The details are also set as the tooltip because the visible text may
        /// be cut off with an ellipsis.
        /// </summary>
        internal void Refresh(string organizationName, string wkPath, ProgressData progressData)
        {
            mWorkspaceAtOrgLabel.Text = Path.GetFileName(wkPath) + "@" + organizationName;
            mStatusText.Text = progressData.Status;
            mProgressBar.Value = progressData.ProgressValue;
            mDetailsText.Text = progressData.Details;
            ToolTip.SetTip(mDetailsText, progressData.Details);
        }

        void BuildComponents()
        {
            Orientation = Orientation.Vertical;
            Children.Add(CreateImagePanel());
            Children.Add(CreateProgressPanel());
        }

        Panel CreateImagePanel()
        {
            // Star, auto, star columns: the two equal star columns take the spare width on each
            // side, so content placed in the middle auto column stays horizontally centred.
            var grid = new Grid();

            var columnDef1 = new ColumnDefinition();
            var columnDef2 = new ColumnDefinition();
            var columnDef3 = new ColumnDefinition();

            columnDef1.Width = new GridLength(1, GridUnitType.Star);
            columnDef2.Width = GridLength.Auto;
            columnDef3.Width = new GridLength(1, GridUnitType.Star);

            grid.ColumnDefinitions.Add(columnDef1);
            grid.ColumnDefinitions.Add(columnDef2);
            grid.ColumnDefinitions.Add(columnDef3);

            Image imageArrows = ControlBuilder.Images.CreateImage(
                PlasticImages.GetImage(PlasticImages.Name.ImageDownload_128_b),
                IMAGE_SIZE, IMAGE_SIZE);

            // Kept in a field because Refresh updates its text; it starts empty until the first
            // Refresh.
            mWorkspaceAtOrgLabel = ControlBuilder.TextBlocks.CreateTextBlock(string.Empty);
            mWorkspaceAtOrgLabel.FontWeight = Avalonia.Media.FontWeight.SemiBold;
            mWorkspaceAtOrgLabel.VerticalAlignment = VerticalAlignment.Center;
            mWorkspaceAtOrgLabel.HorizontalAlignment = HorizontalAlignment.Left;
            mWorkspaceAtOrgLabel.Margin = new Thickness(10, 5, 0, 0);

            var downloadImagePanel = new StackPanel();
            downloadImagePanel.Orientation = Orientation.Horizontal;

            downloadImagePanel.Children.Add(imageArrows);
            downloadImagePanel.Children.Add(mWorkspaceAtOrgLabel);

            Grid.SetColumn(downloadImagePanel, 1);
            grid.Children.Add(downloadImagePanel);

            return grid;
        }

        Panel CreateProgressPanel()
        {
            var stackPanel = new StackPanel();
            stackPanel.Orientation = Orientation.Vertical;
            stackPanel.Margin = new Thickness(0, 20, 0, 0);

            // Starts with a localized placeholder that the first Refresh replaces with the real
            // status.
            mStatusText = ControlBuilder.TextBlocks.CreateTextBlock(
                PlasticLocalization.GetString(PlasticLocalization.Name.PathNotAssigned));
            mStatusText.Margin = new Thickness(5, 0, 0, 5);

            mProgressBar = ControlBuilder.ProgressBars.CreateProgressBar();
            mProgressBar.Margin = new Thickness(5, 0, 5, 0);

            mDetailsText = ControlBuilder.TextBlocks.CreateLabelTextBlock(string.Empty);
            // Long details are clipped with an ellipsis; the full text stays reachable through the
            // tooltip set in Refresh.
            mDetailsText.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            mDetailsText.Margin = new Thickness(5, 0, 0, 0);

            stackPanel.Children.Add(mStatusText);
            stackPanel.Children.Add(mProgressBar);
            stackPanel.Children.Add(mDetailsText);

            return stackPanel;
        }

        TextBlock mWorkspaceAtOrgLabel;
        TextBlock mStatusText;
        ProgressBar mProgressBar;
        TextBlock mDetailsText;

        const double IMAGE_SIZE = 77;
    }
}
