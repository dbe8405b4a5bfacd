namespace PlasticGui.WorkspaceWindow
{
    public static class GetProgressBarPercent
    {
        /// <summary>
        /// The percentage transferred, from 0 to 100; -1, out of that range, when the total is
        /// unknown (zero or less), which callers show as they choose.
        /// </summary>
        public static int ForTransfer(long transferred, long total)
        {
            if (total <= 0)
                return -1;

            return (int)(transferred * 100 / total);
        }
    }
}
