namespace AppUiFramework
{
    /// <summary>
    /// Closes a dialog as if its positive button had been pressed.
    /// </summary>
    public interface IPlasticDialogCloser
    {
        void CloseDialog();
    }
}
