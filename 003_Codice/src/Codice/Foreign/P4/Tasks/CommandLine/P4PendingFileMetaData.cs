namespace Codice.Foreign.P4.Tasks.CommandLine
{
    /// <summary>
    /// A file opened in a pending changelist and the action it is opened for.
    /// </summary>
    public class P4PendingFileMetaData
    {
        public string DepotPath;
        /// <summary>
        /// MovedFile is only filled in if Action is MoveAdd/MoveDelete.
        /// </summary>
        public string MovedFile;
        public P4FileAction Action;
    }
}
