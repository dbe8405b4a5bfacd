using System;

namespace Codice.Client.Commands
{
    [Flags]
    public enum OpRemoveOptions
    {
        None = 0,
        SkipValidatePaths = 1 << 0,
        SkipUnderModifiableXlinkCheck = 1 << 1
    }
}
