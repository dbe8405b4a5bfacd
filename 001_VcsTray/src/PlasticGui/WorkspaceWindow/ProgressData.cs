namespace PlasticGui.WorkspaceWindow
{
    /// <summary>
    /// What a progress view shows: a status line, a detail line and the bar's percentage.
    /// </summary>
    public class ProgressData
    {
        public string Status;
        public string Details;
        public double ProgressValue;
    }
}
