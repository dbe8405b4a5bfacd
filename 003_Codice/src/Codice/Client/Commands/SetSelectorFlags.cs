using System;

namespace Codice.Client.Commands
{
    [Flags]
    public enum SetSelectorFlags
    {
        None = 0,
        SkipCheckChanges = 1 << 0,
        IncludeOverlappingPaths = 1 << 1
    }
}
