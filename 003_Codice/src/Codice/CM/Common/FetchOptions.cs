namespace Codice.CM.Common
{
    /// <summary>
    /// Describes an operation to fetch data in packages
    /// </summary>
    [System.FlagsAttribute]
    public enum FetchOptions : byte
    {
        /// <summary>
        /// no option is active
        /// </summary>
        None = 0,

        /// <summary>
        /// to fetch ONLY security ACLs
        /// </summary>
        FetchAcls = 1,

        /// <summary>
        /// to fetch without data (no bytes of files are included within the fetch)
        /// </summary>
        NoData = 2,

        /// <summary>
        /// to fetch without being on context and de-compressing the data
        /// </summary>
        Hydrate = 4,

        /// <summary>
        /// Auto-completes the process context transaction
        /// </summary>
        AutoCompleteTransaction = 8
    }
}
