using System;

namespace Codice.Client.Commands
{
    [Flags]
    public enum WktreeNodeStatus
    {
        Private = 1 << 0,
        Checkedin = 1 << 1,
        Checkedout = 1 << 2,
        ContainsChanges = 1 << 3,
        Moved = 1 << 4,
        Ignored = 1 << 5
    }
}
