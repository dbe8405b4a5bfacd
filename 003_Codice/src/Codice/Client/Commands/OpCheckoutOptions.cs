using System;

namespace Codice.Client.Commands
{
    [Flags]
    public enum OpCheckoutOptions
    {
        None = 0,
        IgnoreFailed = 1 << 0,
        SkipUnderModifiableXlinkCheck = 1 << 1,
        SkipLock = 1 << 2,
        IgnoreFailedLocks = 1 << 3
    }
}
