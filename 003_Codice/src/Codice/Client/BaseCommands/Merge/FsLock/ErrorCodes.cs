namespace Codice.Client.BaseCommands.Merge.FsLock
{
    /// <summary>
    /// The Win32 results that the Restart Manager calls return.
    /// </summary>
    internal enum ErrorCodes
    {
        Success = 0,
        AccessDenied = 5,
        InvalidHandle = 6,
        OutOfMemory = 14,
        SemTimeout = 121,
        BadArguments = 160,
        MoreData = 234,
        MaxSessionsReached = 353,
        RegistryError = 1015,
        Canceled = 1223
    }
}
