using System;

namespace Codice.Client.Commands
{
    [Flags]
    public enum OpMoveOptions
    {
        None = 0,
        SkipUnderModifiableXlinkCheck = 1 << 0
    }
}
