using System;

namespace Codice.Client.Commands
{
    [Flags]
    public enum SelectorFlags
    {
        None = 0,
        Recursive = 1 << 0,
        ShowCheckedOutChanges = 1 << 1,
        Metadata = 1 << 2,
        LocalPath = 1 << 3
    }
}
