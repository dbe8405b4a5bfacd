namespace Codice.CM.Common
{
    /// <summary>
    /// Describes how many files were transferred during an operation
    /// </summary>
    public enum TransferType
    {
        /// <summary>
        /// Number of uploaded (pushed) files
        /// </summary>
        Uploaded,
        /// <summary>
        /// Number of downloaded (pulled) files
        /// </summary>
        Downloaded,
        /// <summary>
        /// Number of deleted files
        /// </summary>
        Deleted,
    }
}
