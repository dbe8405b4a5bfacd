namespace PlasticGui
{
    /// <summary>
    /// Where an operation of the GUI shows its progress and its outcome.
    /// </summary>
    public interface IProgressControls
    {
        void ShowProgress(string message);
        void HideProgress();
        void ShowNotification(string message);
        void ShowError(string message);
        void ShowWarning(string message);
        void ShowSuccess(string message);
    }
}
