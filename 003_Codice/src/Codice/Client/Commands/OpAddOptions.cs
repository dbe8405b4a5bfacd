using System;

namespace Codice.Client.Commands
{
    [Flags]
    public enum OpAddOptions
    {
        None = 0,
        SkipUnderModifiableXlinkCheck = 1 << 0,
        IgnoreFailed = 1 << 1
    }
}
