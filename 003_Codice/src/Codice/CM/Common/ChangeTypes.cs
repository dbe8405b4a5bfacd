using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Each value is a distinct power of two, so one item can carry several states at once. For
    /// example, Changed | CheckedOut is 48.
    /// </summary>
    [Flags]
    public enum ChangeTypes
    {
        None = 0,
        Private = 1,            /* New file */
        Added = 2,              /* Private file added to src ctrl */
        Deleted = 4,            /* Private file deleted from src ctrl */
        LocallyDeleted = 8,
        Changed = 16,
        CheckedOut = 32,
        Copied = 64,
        Replaced = 128,
        LocallyMoved = 256,
        Moved = 512,
        Ignored = 1024,
        Cloaked = 2048,
        DirWithChanges = 4096,
        HiddenChanged = 8192,
        UpToDate = 16384,
        MovedSrc = 32768,
    }
}
