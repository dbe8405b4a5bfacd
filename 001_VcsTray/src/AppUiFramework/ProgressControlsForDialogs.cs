/*
 * Drives a dialog's progress indicator, status label and input controls through the
 * IProgressControls calls. ShowProgress shows the indicator, disables the controls and sets the
 * message, and HideProgress undoes all three. The other calls only set the label text and its
 * colour, leaving visibility and enablement as they were.
 */
using Avalonia.Controls;

using AppUiFramework.Theme;

using PlasticGui;

namespace AppUiFramework
{
    /// <summary>
    /// Shows a dialog's progress in its progress bar and status label, and keeps the given
    /// controls disabled while an operation runs.
    /// </summary>
    public class ProgressControlsForDialogs : IProgressControls
    {
        public ProgressControlsForDialogs(
            Control progress, TextBlock label, params Control[] controlsToDisable)
        {
            mProgress = progress;
            mLabel = label;
            mControlsToDisable = controlsToDisable;

            // Hidden from the start, so nothing shows until the first ShowProgress.
            mProgress.IsVisible = false;
        }

        void IProgressControls.ShowProgress(string message)
        {
            mProgress.IsVisible = true;
            SetEnabled(false);
            ShowMessage(message, ThemeBrushes.Name.TextForeGround);
        }

        void IProgressControls.HideProgress()
        {
            mProgress.IsVisible = false;
            SetEnabled(true);
            // Only the text is cleared; the foreground stays as it was, and the next message sets
            // its own brush anyway.
            mLabel.Text = string.Empty;
        }

        void IProgressControls.ShowNotification(string message)
        {
            ShowMessage(message, ThemeBrushes.Name.TextForeGround);
        }

        void IProgressControls.ShowError(string message)
        {
            ShowMessage(message, ThemeBrushes.Name.ErrorForeground);
        }

        void IProgressControls.ShowWarning(string message)
        {
            // Warnings get the same error brush as errors, so the two look alike in the label.
            ShowMessage(message, ThemeBrushes.Name.ErrorForeground);
        }

        void IProgressControls.ShowSuccess(string message)
        {
            ShowMessage(message, ThemeBrushes.Name.SuccessForeground);
        }

        void ShowMessage(string message, ThemeBrushes.Name brush)
        {
            mLabel.Text = message;
            // The brush is looked up on each call, so a message takes the colour of the theme
            // current at that moment.
            mLabel.Foreground = ThemeBrushes.GetBrush(brush);
        }

        void SetEnabled(bool isEnabled)
        {
            // A control the dialog doesn't build in its current mode is null.
            foreach (Control control in mControlsToDisable)
            {
                if (control != null)
                    control.IsEnabled = isEnabled;
            }
        }

        readonly Control mProgress;
        readonly TextBlock mLabel;
        readonly Control[] mControlsToDisable;
    }
}
