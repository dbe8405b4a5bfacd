using System;

namespace Codice.Client.Commands
{
    [Flags]
    public enum UndoCheckoutModifiers
    {
        None = 0,
        Recurse = 1 << 0,
        Silent = 1 << 1,
        KeepLocalChanges = 1 << 2,
        HandleDeletedChangesets = 1 << 3,
        KeepChangedWithNoCheckout = 1 << 4,
        Update = 1 << 5,
        ProcessSymlinks = 1 << 6,
        Keep = 1 << 7,
        SkipResolvePlatformPaths = 1 << 8,
        Symlink = ProcessSymlinks
    }
}
