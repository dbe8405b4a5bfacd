using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AppUiFramework
{
    /// <summary>
    /// Where a form shows an operation running and its outcome: an indeterminate progress bar
    /// and a text beside it.
    /// </summary>
    public class ValidationArea : StackPanel
    {
        public readonly ProgressBar Progress;
        public readonly TextBlock Label;

        public ValidationArea()
        {
            Orientation = Orientation.Horizontal;
            Spacing = SPACING;

            Progress = ControlBuilder.ProgressBars.CreateProgressBar();
            Progress.IsIndeterminate = true;
            Progress.VerticalAlignment = VerticalAlignment.Center;

            Label = ControlBuilder.TextBlocks.CreateTextBlock();
            Label.TextWrapping = TextWrapping.Wrap;

            Children.Add(Progress);
            Children.Add(Label);
        }

        const double SPACING = 5;
    }
}
